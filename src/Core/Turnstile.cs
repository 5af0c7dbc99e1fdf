using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelvoLia.Core;

/// <summary>
/// One effective Turnstile key pair plus where it came from.
/// </summary>
public sealed record TurnstileKeys(string SiteKey, string SecretKey, bool FromRegistration);

/// <summary>
/// Cloudflare Turnstile verification and key handling.
///
/// The plugin keeps its own site/secret keys and only reaches into
/// Registration when explicitly told to. Cloudflare's published test secrets
/// are recognized and skip the hostname and action checks.
/// </summary>
public static partial class Turnstile
{
	/// <summary>Verification endpoint.</summary>
	public const string VerifyUrl = "https://challenges.cloudflare.com/turnstile/v0/siteverify";

	/// <summary>Action string the widget must have been rendered with.</summary>
	public const string Action = "tv-login";

	/// <summary>
	/// Cloudflare's published test secrets: 1x/2x/3x prefix, thirty-one
	/// zeros, then AA.
	/// </summary>
	[GeneratedRegex(@"^[123]x0{31}AA$")]
	private static partial Regex TestSecret();

	/// <summary>
	/// Matches only the exact 35-character test pattern, with no trimming.
	/// </summary>
	public static bool IsTestSecret(string? secret) => secret != null && TestSecret().IsMatch(secret);

	/// <summary>Shared client; the timeout is per request.</summary>
	internal static readonly HttpClient Http = CreateClient();

	private static HttpClient CreateClient()
	{
		// The eight-second timeout covers each whole request. When it expires, HttpClient throws
		// TaskCanceledException, which VerifyAsync reports as Unavailable.
		var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
		client.DefaultRequestHeaders.UserAgent.ParseAdd("taldero-tv-plugin");
		return client;
	}

	/// <summary>
	/// Effective keys for a configuration snapshot.
	/// </summary>
	public static TurnstileKeys? Resolve(bool enabled, bool useRegistration, string siteKey, string secretKey, Func<string[]?> registration)
	{
		if (!enabled)
		{
			return null;
		}

		if (useRegistration)
		{
			var keys = registration();
			// Registration keys replace the plugin's own keys completely. If they are invalid,
			// this returns null instead of falling back to siteKey and secretKey.
			return keys is { Length: >= 2 } && Valid(keys[0]) && Valid(keys[1])
				? new TurnstileKeys(keys[0].Trim(), keys[1].Trim(), true)
				: null;
		}

		return Valid(siteKey) && Valid(secretKey) ? new TurnstileKeys(siteKey.Trim(), secretKey.Trim(), false) : null;
	}

	private static bool Valid(string? key)
	{
		// Keys must be at most 200 printable ASCII characters after trimming, without quotes or
		// angle brackets.
		return !string.IsNullOrWhiteSpace(key)
			&& key.Trim().Length <= 200
			&& key.Trim().All(c => c > 0x20 && c < 0x7f && c != '"' && c != '<' && c != '>');
	}

	/// <summary>Keys Registration currently holds, or null when unavailable.</summary>
	public static string[]? RegistrationKeys()
	{
		foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			try
			{
				// Only an assembly named exactly "Registration" is probed. The lookup is by name
				// and reflection, with no compile-time reference.
				if (!string.Equals(assembly.GetName().Name, "Registration", StringComparison.Ordinal))
				{
					continue;
				}

				var shared = assembly.GetType("Registration.Integration.SharedTurnstile", false);
				if (shared?.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes) is { } method
					&& method.Invoke(null, null) is string[] keys
					&& keys.Length >= 2)
				{
					return keys;
				}
			}
			catch (Exception)
			{
				// An unrelated assembly must never disturb verification.
			}
		}

		return null;
	}

	/// <summary>True when Registration's shared surface is present.</summary>
	public static bool RegistrationAvailable() => AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
	{
		try
		{
			return string.Equals(assembly.GetName().Name, "Registration", StringComparison.Ordinal)
				&& assembly.GetType("Registration.Integration.SharedTurnstile", false)?
					.GetMethod("Get", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes) != null;
		}
		catch (Exception)
		{
			return false;
		}
	});

	/// <summary>
	/// POST siteverify and interpret the JSON.
	/// </summary>
	public static async Task<TurnstileOutcome> VerifyAsync(string secret, string? token, string? remoteIp, IReadOnlyCollection<string> hosts, CancellationToken cancellationToken)
	{
		// An empty token, or one longer than 2048 characters, is never sent to the verification
		// service.
		if (string.IsNullOrWhiteSpace(token) || token.Length > 2048)
		{
			return TurnstileOutcome.Missing;
		}

		try
		{
			var form = new Dictionary<string, string?>
			{
				["secret"] = secret,
				["response"] = token,
			};
			// remoteip is optional and is omitted when empty rather than sent blank.
			if (!string.IsNullOrEmpty(remoteIp))
			{
				form["remoteip"] = remoteIp;
			}

			using var content = new FormUrlEncodedContent(form);
			using var response = await Http.PostAsync(VerifyUrl, content, cancellationToken).ConfigureAwait(false);
			var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
			return Evaluate(body, secret, hosts);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
		{
			return TurnstileOutcome.Unavailable;
		}
	}

	/// <summary>
	/// Interpret a siteverify body. Separated out so the matching rules are
	/// testable without the network.
	/// </summary>
	public static TurnstileOutcome Evaluate(string body, string? secret, IReadOnlyCollection<string> hosts)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			var root = doc.RootElement;
			// Only a JSON boolean true counts as success. A string "true" or a missing field is
			// Rejected.
			if (root.ValueKind != JsonValueKind.Object
				|| !root.TryGetProperty("success", out var success)
				|| success.ValueKind != JsonValueKind.True)
			{
				return TurnstileOutcome.Rejected;
			}

			// The success check runs first, so even test secrets need a successful answer.
			if (IsTestSecret(secret))
			{
				// Test secrets skip the hostname and action checks.
				return TurnstileOutcome.Ok;
			}

			var hostname = root.TryGetProperty("hostname", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() ?? string.Empty : string.Empty;
			// An empty host list accepts any hostname. Otherwise a missing hostname, compared as
			// an empty string, never matches.
			if (hosts.Count > 0 && !hosts.Any(x => string.Equals(x, hostname, StringComparison.OrdinalIgnoreCase)))
			{
				return TurnstileOutcome.WrongHost;
			}

			var returnedAction = root.TryGetProperty("action", out var action) && action.ValueKind == JsonValueKind.String ? action.GetString() ?? string.Empty : string.Empty;
			// An absent or empty action is accepted. Only a different, non-empty action fails.
			return returnedAction.Length == 0 || returnedAction == Action ? TurnstileOutcome.Ok : TurnstileOutcome.WrongAction;
		}
		catch (JsonException)
		{
			return TurnstileOutcome.Rejected;
		}
	}

	/// <summary>
	/// Host names from settings strings or the request, compared case-insensitively.
	/// </summary>
	public static IReadOnlyCollection<string> Hosts(params string?[] values)
	{
		var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var value in values)
		{
			foreach (var raw in (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			{
				var host = raw;
				if (host.Contains("://", StringComparison.Ordinal))
				{
					if (!Uri.TryCreate(host, UriKind.Absolute, out var uri))
					{
						continue;
					}

					host = uri.Host;
				}
				else if (host.StartsWith('['))
				{
					var end = host.IndexOf(']', StringComparison.Ordinal);
					host = end > 0 ? host.Substring(1, end - 1) : host;
				}
				else if (host.Count(c => c == ':') == 1)
				{
					host = host.Substring(0, host.IndexOf(':', StringComparison.Ordinal));
				}

				// 253 characters is the longest DNS name; longer entries and empty entries are
				// skipped.
				if (host.Length > 0 && host.Length <= 253)
				{
					hosts.Add(host);
				}
			}
		}

		return hosts;
	}
}
