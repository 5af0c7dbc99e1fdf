namespace MelvoLia.Api;

/// <summary>
/// Admin-facing Turnstile state. Secret keys are never reflected back.
/// </summary>
public sealed class TurnstileStatus
{
	/// <summary>Login requires a verified token.</summary>
	public bool Enabled { get; set; }

	/// <summary>Verification can actually run (enabled and keys available).</summary>
	public bool Active { get; set; }

	/// <summary>True when Registration's shared keys are in use.</summary>
	public bool FromRegistration { get; set; }

	/// <summary>True when Registration's shared surface is present.</summary>
	public bool RegistrationAvailable { get; set; }

	/// <summary>True when Registration currently holds both keys.</summary>
	public bool RegistrationHasKeys { get; set; }

	/// <summary>True when the effective keys are Cloudflare's test pair.</summary>
	public bool TestKeys { get; set; }
}

/// <summary>
/// Logo acceptance answer.
/// </summary>
public sealed class LogoResult
{
	/// <summary>The logo is now in effect.</summary>
	public bool Ok { get; set; }

	/// <summary>Rejection reason when <see cref="Ok"/> is false.</summary>
	public string? Error { get; set; }

	/// <summary>True when the effective logo is operator-uploaded.</summary>
	public bool Custom { get; set; }

	/// <summary>
	/// Version of the effective logo.
	/// </summary>
	public int Version { get; set; }
}

/// <summary>
/// Access-path discoverability for startup logging.
/// </summary>
public sealed class AccessPathStatus
{
	/// <summary>Stored slug.</summary>
	public string Slug { get; set; } = string.Empty;

	/// <summary>True when the path is syntactically valid (or empty).</summary>
	public bool Valid { get; set; }

	/// <summary>Join form /taldero-tv/&lt;slug&gt;.</summary>
	public string Path { get; set; } = string.Empty;

	/// <summary>Entry page /taldero-tv/login?path=&lt;slug&gt;.</summary>
	public string BaseUrl { get; set; } = string.Empty;

	/// <summary>True when the slug conflicts with another route.</summary>
	public bool Conflict { get; set; }

	/// <summary>True once a license has been loaded.</summary>
	public bool Licensed { get; set; }
}
