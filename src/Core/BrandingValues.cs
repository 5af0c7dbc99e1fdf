/*
 * Holds the cleaned branding settings, the logo version and the Turnstile site key that
 * GetBranding returns to the TV app without sign-in.
 */
namespace MelvoLia.Core;

/// <summary>
/// Cleaned branding settings sent to the TV app.
/// </summary>
public sealed class BrandingValues
{
	public string Name { get; set; } = string.Empty;
	public string ShortName { get; set; } = string.Empty;
	public string Tagline { get; set; } = string.Empty;
	public string Footer { get; set; } = string.Empty;
	public string Accent { get; set; } = string.Empty;
	public string Background { get; set; } = string.Empty;
	public string Language { get; set; } = string.Empty;
	public bool Phone { get; set; }
	public bool Register { get; set; }
	public int LogoVersion { get; set; }
	public string AfterSignIn { get; set; } = string.Empty;
	public bool LiveTv { get; set; }
	public bool RememberPassword { get; set; }
	public string TurnstileSiteKey { get; set; } = string.Empty;
}
