using System.Text.RegularExpressions;

namespace MelvoLia.Core;

/// <summary>
/// Cleans branding settings before they reach the TV app or the access path.
/// </summary>
public static partial class Branding
{
	[GeneratedRegex(@"^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
	private static partial Regex HexColor();

	[GeneratedRegex(@"^[a-z0-9-]{1,64}$")]
	private static partial Regex SlugPattern();

	/// <summary>Trimmed text without control characters, at most <paramref name="max"/> characters.</summary>
	public static string Text(string? value, int max)
	{
		var text = new string((value ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
		return text.Length > max ? text.Substring(0, max) : text;
	}

	/// <summary>A #rgb or #rrggbb colour, else the fallback.</summary>
	public static string Color(string? value, string fallback)
	{
		var color = value?.Trim() ?? string.Empty;
		return HexColor().IsMatch(color) ? color : fallback;
	}

	/// <summary>"ro", "en" or "auto".</summary>
	public static string Language(string? value) => value?.Trim().ToLowerInvariant() switch
	{
		"ro" => "ro",
		"en" => "en",
		_ => "auto",
	};

	/// <summary>"ui" or "web".</summary>
	public static string AfterSignIn(string? value) => value?.Trim().ToLowerInvariant() == "web" ? "web" : "ui";

	/// <summary>The lower-cased access slug, or "" when it is not valid (the access path is then off).</summary>
	public static string Slug(string? value)
	{
		var slug = value?.Trim().ToLowerInvariant() ?? string.Empty;
		return SlugPattern().IsMatch(slug) ? slug : string.Empty;
	}
}
