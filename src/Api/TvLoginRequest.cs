namespace MelvoLia.Api;

/// <summary>
/// Body of a TV login request.
/// </summary>
public sealed class TvLoginRequest
{
	/// <summary>Jellyfin username.</summary>
	public string? Username { get; set; }

	/// <summary>Password.</summary>
	public string? Password { get; set; }

	/// <summary>Turnstile response token when the gate is enabled.</summary>
	public string? Turnstile { get; set; }
}

/// <summary>
/// Error body returned on a failed login.
/// </summary>
public sealed class TvLoginError
{
	/// <summary>
	/// Machine-readable error code.
	/// </summary>
	public string Error { get; set; } = string.Empty;
}
