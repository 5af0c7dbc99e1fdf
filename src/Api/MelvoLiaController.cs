/*
 * Serves the TV app's anonymous sign-in, branding and logo endpoints, and the admin-only logo
 * upload and Turnstile status. Login checks a Turnstile token first whenever the plugin reports
 * Turnstile keys. It then passes the credentials and the request's client and device details to
 * the session manager. The logo is one file in the plugin's branding folder, named through
 * LogoFiles after its content type. The configuration's LogoFile records that name, and GetLogo
 * maps it back to a content type through the same table. Failures come back as short error codes
 * rather than messages.
 */
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using MelvoLia.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace MelvoLia.Api;

/// <summary>
/// The TV app's sign-in, branding and logo; the admin's logo upload and Turnstile status.
/// </summary>
[ApiController]
[Route("MelvoLia")]
public sealed class MelvoLiaController : ControllerBase
{
	/// <summary>Accepted logo types and the file each is stored as.</summary>
	private static readonly Dictionary<string, string> LogoFiles = new(StringComparer.Ordinal)
	{
		["image/svg+xml"] = "logo.svg",
		["image/png"] = "logo.png",
		["image/jpeg"] = "logo.jpg",
	};

	private readonly ISessionManager _sessionManager;
	private readonly IAuthorizationContext _authorizationContext;

	public MelvoLiaController(ISessionManager sessionManager, IAuthorizationContext authorizationContext)
	{
		_sessionManager = sessionManager;
		_authorizationContext = authorizationContext;
	}

	/// <summary>Signs a TV in, behind the Turnstile gate when it is on.</summary>
	[HttpPost("Login")]
	[AllowAnonymous]
	public async Task<ActionResult<AuthenticationResult>> Login([FromBody] TvLoginRequest request)
	{
		var remote = HttpContext.Connection.RemoteIpAddress?.ToString();
		var keys = Plugin.Instance.TurnstileKeys();
		if (keys != null)
		{
			// The token is sent with the client's address and with hosts derived from the
			// request's Host header, and the check is cancelled if the client goes away.
			var outcome = await Turnstile.VerifyAsync(keys.SecretKey, request.Turnstile, remote, Turnstile.Hosts(Request.Host.Value), HttpContext.RequestAborted);
			if (outcome != TurnstileOutcome.Ok)
			{
				// The outcome name becomes the code in lower case: WrongHost gives 403 with
				// "turnstile-wronghost".
				return StatusCode(StatusCodes.Status403Forbidden, new TvLoginError { Error = "turnstile-" + outcome.ToString().ToLowerInvariant() });
			}
		}

		// This check comes after the Turnstile gate, so a blank username with a bad token gets
		// 403, not 400.
		if (string.IsNullOrWhiteSpace(request.Username))
		{
			return BadRequest(new TvLoginError { Error = "username" });
		}

		var authorization = await _authorizationContext.GetAuthorizationInfo(Request);
		try
		{
			return await _sessionManager.AuthenticateNewSession(new AuthenticationRequest
			{
				Username = request.Username,
				Password = request.Password,
				App = authorization.Client,
				AppVersion = authorization.Version,
				DeviceId = authorization.DeviceId,
				DeviceName = authorization.Device,
				RemoteEndPoint = remote,
			});
		}
		catch (AuthenticationException)
		{
			// Only a rejected sign-in becomes 401 "credentials"; any other exception from the
			// session manager passes through.
			return Unauthorized(new TvLoginError { Error = "credentials" });
		}
	}

	[HttpGet("Branding")]
	[AllowAnonymous]
	public BrandingValues GetBranding() => Plugin.Instance.Values();

	[HttpGet("Logo")]
	[AllowAnonymous]
	public ActionResult GetLogo()
	{
		var file = Plugin.Instance.Configuration.LogoFile;
		var path = Path.Combine(Plugin.Instance.BrandingDirectory, file);
		// An empty LogoFile or a file missing on disk gives 404; a stored name not found in
		// LogoFiles is sent as application/octet-stream.
		return file.Length > 0 && System.IO.File.Exists(path)
			? PhysicalFile(path, LogoFiles.FirstOrDefault(f => f.Value == file).Key ?? "application/octet-stream")
			: NotFound();
	}

	/// <summary>Takes a data: URL of an SVG (kept only as sanitized), PNG or JPEG; an empty one removes the logo.</summary>
	[HttpPost("Logo")]
	[Authorize(Policy = "RequiresElevation")]
	public LogoResult PostLogo([FromBody] LogoUpload upload)
	{
		var plugin = Plugin.Instance;
		var config = plugin.Configuration;
		byte[]? bytes = null;
		string? file = null;
		// An empty DataUrl leaves bytes and file null, which below removes the logo.
		if (upload.DataUrl.Length > 0)
		{
			// data:<type>;base64,<data>
			var comma = upload.DataUrl.IndexOf(',', StringComparison.Ordinal);
			var header = comma > 0 ? upload.DataUrl.Substring(0, comma) : string.Empty;
			// For "data:image/png;base64,AAAA" the header is "data:image/png;base64", and [5..^7]
			// gives "image/png"; a missing comma or a header without ";base64" leaves "", which
			// LogoFiles refuses as "type".
			var type = header.StartsWith("data:", StringComparison.Ordinal) && header.EndsWith(";base64", StringComparison.Ordinal) ? header[5..^7] : string.Empty;
			if (!LogoFiles.TryGetValue(type, out file))
			{
				return Refuse("type");
			}

			try
			{
				// Everything after the first comma is decoded.
				bytes = Convert.FromBase64String(upload.DataUrl.Substring(comma + 1));
			}
			catch (FormatException)
			{
				return Refuse("data");
			}

			// The SVG bytes are replaced by the sanitizer's output, and a null result refuses the
			// upload.
			if (type == "image/svg+xml" && (bytes = SvgSanitizer.Sanitize(bytes)) == null)
			{
				return Refuse("svg");
			}
		}

		// Every refusal returns before this point, so a rejected upload leaves the old logo and
		// settings untouched.
		Directory.CreateDirectory(plugin.BrandingDirectory);
		if (config.LogoFile.Length > 0)
		{
			// The old file is removed first because each type has its own name: a PNG replacing an
			// SVG would otherwise leave logo.svg behind.
			System.IO.File.Delete(Path.Combine(plugin.BrandingDirectory, config.LogoFile));
		}

		if (bytes != null)
		{
			System.IO.File.WriteAllBytes(Path.Combine(plugin.BrandingDirectory, file!), bytes);
		}

		config.LogoFile = file ?? string.Empty;
		// The version rises on every accepted upload or removal.
		config.LogoVersion++;
		plugin.SaveConfiguration();
		// Custom is true only when a new file was written, so a removal reports false.
		return new LogoResult { Ok = true, Custom = bytes != null, Version = config.LogoVersion };
	}

	/// <summary>Turnstile state for the settings page; never a secret.</summary>
	[HttpGet("Turnstile")]
	[Authorize(Policy = "RequiresElevation")]
	public TurnstileStatus GetTurnstile()
	{
		var keys = Plugin.Instance.TurnstileKeys();
		var registration = Turnstile.RegistrationKeys();
		return new TurnstileStatus
		{
			Enabled = Plugin.Instance.Configuration.TurnstileEnabled,
			Active = keys != null,
			FromRegistration = keys?.FromRegistration == true,
			RegistrationAvailable = Turnstile.RegistrationAvailable(),
			RegistrationHasKeys = registration != null && !string.IsNullOrWhiteSpace(registration[0]) && !string.IsNullOrWhiteSpace(registration[1]),
			TestKeys = keys != null && Turnstile.IsTestSecret(keys.SecretKey),
		};
	}

	/// <summary>
	/// A refusal reports the logo still in place and its current version, leaving the stored logo
	/// as it was.
	/// </summary>
	private static LogoResult Refuse(string error)
	{
		var config = Plugin.Instance.Configuration;
		return new LogoResult { Error = error, Custom = config.LogoFile.Length > 0, Version = config.LogoVersion };
	}
}
