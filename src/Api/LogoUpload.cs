namespace MelvoLia.Api;

/// <summary>Encoded logo bytes carried by an upload.</summary>
public sealed class LogoUpload
{
	/// <summary>data: URL of the logo.</summary>
	public string DataUrl { get; set; } = string.Empty;
}
