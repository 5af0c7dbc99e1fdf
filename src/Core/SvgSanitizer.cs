/*
 * Turns uploaded SVG bytes into a rebuilt document that holds only allowlisted elements and
 * attributes, or returns null. Sanitize parses with DTDs prohibited and a character cap, and
 * requires an svg root in the SVG namespace or in none. HasActiveContent then rejects the whole
 * upload on a forbidden element, an on* attribute or a script-like value. Copy rebuilds the tree
 * recursively, silently dropping unknown elements with their subtrees, unlisted attributes,
 * non-fragment references and unsafe styles. The result is written as UTF-8 without a BOM, with an
 * XML declaration and no indentation.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace MelvoLia.Core;

public static partial class SvgSanitizer
{
	private const string SvgNs = "http://www.w3.org/2000/svg";
	private const string XlinkNs = "http://www.w3.org/1999/xlink";

	// Uploaded logos are re-serialized from a strict allowlist. Scripts, event
	// handlers, unsafe styles, foreign content, entity expansion and external
	// references never reach the served bytes.

	private static readonly HashSet<string> Elements = new(StringComparer.Ordinal)
	{
		"svg", "g", "defs", "title", "desc", "symbol",
		"path", "rect", "circle", "ellipse", "line", "polyline", "polygon", "text", "tspan",
		"linearGradient", "radialGradient", "stop", "clipPath", "mask", "pattern", "filter",
		"feGaussianBlur", "feOffset", "feBlend", "feColorMatrix", "feComposite", "feFlood",
		"feMerge", "feMergeNode", "feMorphology", "feDropShadow",
	};

	/// <summary>
	/// Matched ordinally and case-sensitively, so "viewbox" is dropped while "viewBox" is kept;
	/// only unprefixed attribute names are looked up here.
	/// </summary>
	private static readonly HashSet<string> Attributes = new(StringComparer.Ordinal)
	{
		"id", "class", "style", "transform", "version", "viewBox", "preserveAspectRatio",
		"width", "height", "x", "y", "x1", "y1", "x2", "y2", "cx", "cy", "r", "rx", "ry",
		"fx", "fy", "fr", "d", "points", "pathLength",
		"fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-linecap",
		"stroke-linejoin", "stroke-miterlimit", "stroke-dasharray", "stroke-dashoffset",
		"stroke-opacity", "opacity", "color", "clip-path", "clip-rule", "clipPathUnits",
		"mask", "maskUnits", "maskContentUnits", "visibility", "display",
		"offset", "stop-color", "stop-opacity", "gradientUnits", "gradientTransform", "spreadMethod",
		"patternUnits", "patternContentUnits", "patternTransform",
		"font-family", "font-size", "font-weight", "font-style", "text-anchor", "dominant-baseline",
		"letter-spacing", "word-spacing", "dx", "dy", "rotate", "textLength", "lengthAdjust",
		"filter", "filterUnits", "primitiveUnits", "in", "in2", "result",
		"stdDeviation", "mode", "operator", "k1", "k2", "k3", "k4", "values", "type",
		"flood-color", "flood-opacity", "radius",
	};

	/// <summary>
	/// Unlike Elements, this set ignores case, and a match rejects the whole document instead of
	/// dropping one element.
	/// </summary>
	private static readonly HashSet<string> Forbidden =
		new(StringComparer.OrdinalIgnoreCase) { "script", "foreignObject", "iframe", "embed", "object", "handler", "listener" };

	[GeneratedRegex(@"url\s*\(\s*['""]?\s*([^)'""\s]*)", RegexOptions.IgnoreCase)]
	private static partial Regex UrlFunction();

	/// <summary>
	/// Runs of whitespace and control characters are removed before matching, so "java\tscript:"
	/// becomes "javascript:".
	/// </summary>
	[GeneratedRegex(@"[\s\u0000-\u001f]+")]
	private static partial Regex Blank();

	/// <summary>Returns a normalized, inert SVG document, or null when the data is not a clean SVG
	/// within the expansion limits (malformed, DOCTYPE or entity declarations, oversized).</summary>
	public static byte[]? Sanitize(byte[] data)
	{
		XDocument parsed;
		try
		{
			// DOCTYPE input throws under Prohibit, and documents over 1,048,576 characters throw
			// as well, so both end in the catch below.
			var settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Prohibit,
				XmlResolver = null,
				MaxCharactersFromEntities = 0,
				MaxCharactersInDocument = 1_048_576,
				IgnoreProcessingInstructions = true,
				IgnoreComments = true,
			};
			using var stream = new MemoryStream(data);
			using var reader = XmlReader.Create(stream, settings);
			parsed = XDocument.Load(reader);
		}
		catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException)
		{
			return null;
		}

		var root = parsed.Root;
		// An unnamespaced svg root is accepted; Copy places every kept element in the SVG
		// namespace.
		if (root == null || root.Name.LocalName != "svg"
			|| (root.Name.NamespaceName.Length > 0 && root.Name.NamespaceName != SvgNs))
		{
			return null;
		}

		// Runs before Copy so that forbidden content rejects the upload rather than being quietly
		// stripped.
		if (HasActiveContent(root))
		{
			return null;
		}

		var clean = Copy(root);
		if (clean == null)
		{
			return null;
		}

		// Declares the xlink prefix used by fragment references.
		clean.SetAttributeValue(XNamespace.Xmlns + "xlink", XlinkNs);

		using var output = new MemoryStream();
		var writerSettings = new XmlWriterSettings
		{
			Encoding = new UTF8Encoding(false),
			OmitXmlDeclaration = false,
			Indent = false,
		};
		using (var writer = XmlWriter.Create(output, writerSettings))
		{
			new XDocument(clean).Save(writer);
		}

		return output.ToArray();
	}

	/// <summary>True when the tree carries anything an allowlist rebuild cannot represent.</summary>
	private static bool HasActiveContent(XElement root)
	{
		// Every element and every attribute in any namespace is checked, including ones Copy would
		// later drop.
		foreach (var element in root.DescendantsAndSelf())
		{
			if (Forbidden.Contains(element.Name.LocalName))
			{
				return true;
			}

			foreach (var attribute in element.Attributes())
			{
				// Any name starting with "on" in any case, such as onload or ONCLICK, counts as an
				// event handler.
				if (attribute.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
					|| Dangerous(attribute.Value))
				{
					return true;
				}
			}
		}

		return false;
	}

	private static bool Dangerous(string value)
	{
		// Lowercased after removal, so "JavaScript :alert" collapses to "javascript:alert" and
		// matches.
		var collapsed = Blank().Replace(value, string.Empty).ToLowerInvariant();
		return collapsed.Contains("javascript:", StringComparison.Ordinal)
			|| collapsed.Contains("vbscript:", StringComparison.Ordinal)
			|| collapsed.Contains("data:text/html", StringComparison.Ordinal)
			|| collapsed.Contains("data:image/svg", StringComparison.Ordinal);
	}

	private static XElement? Copy(XElement source)
	{
		var ns = source.Name.NamespaceName;
		// Returning null makes the caller drop this element together with its entire subtree.
		if ((ns.Length > 0 && ns != SvgNs) || !Elements.Contains(source.Name.LocalName))
		{
			return null;
		}

		var element = new XElement(XName.Get(source.Name.LocalName, SvgNs));

		foreach (var attribute in source.Attributes())
		{
			// Source namespace declarations are not copied; Sanitize adds the xlink declaration on
			// the root afterwards.
			if (attribute.IsNamespaceDeclaration)
			{
				continue;
			}

			var qualified = attribute.Name;
			var value = attribute.Value;

			// Fragment references are the one attribute that may name another element;
			// they are emitted as xlink:href.
			if (qualified.LocalName == "href"
				&& (qualified.NamespaceName.Length == 0 || qualified.NamespaceName == XlinkNs))
			{
				// Both plain href and xlink:href are accepted; only same-document fragments
				// survive, trimmed and always written as xlink:href.
				if (!IsFragment(value))
				{
					continue;
				}

				element.SetAttributeValue(XName.Get("href", XlinkNs), value.Trim());
				continue;
			}

			if (qualified.NamespaceName == XNamespace.Xml.NamespaceName && qualified.LocalName == "space")
			{
				element.SetAttributeValue(qualified, value);
				continue;
			}

			// Any other namespaced attribute, and any name not in the allowlist, is dropped.
			if (qualified.NamespaceName.Length > 0 || !Attributes.Contains(qualified.LocalName))
			{
				continue;
			}

			if (!UrlsAreFragments(value))
			{
				continue;
			}

			if (qualified.LocalName == "style" && !SafeStyle(value))
			{
				continue;
			}

			element.SetAttributeValue(qualified, value);
		}

		foreach (var node in source.Nodes())
		{
			if (node is XElement child)
			{
				var copy = Copy(child);
				if (copy != null)
				{
					element.Add(copy);
				}
				continue;
			}

			if (node is XText text)
			{
				// Text only belongs in content-bearing elements.
				var local = source.Name.LocalName;
				// Text nodes under any other element are discarded; CDATA also arrives here as
				// text.
				if (local is "text" or "tspan" or "title" or "desc")
				{
					element.Add(new XText(text.Value));
				}
			}
		}

		return element;
	}

	/// <summary>A reference to an element inside the same document.</summary>
	private static bool IsFragment(string value)
	{
		var trimmed = value.Trim();
		// Needs '#' plus at least one letter, digit, '-', '.', ':' or '_': "#" alone fails and "#a
		// b" fails on the space.
		return trimmed.Length > 1
			&& trimmed[0] == '#'
			&& trimmed.Skip(1).All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or ':' or '_');
	}

	private static bool UrlsAreFragments(string value)
	{
		// A value with no url() call has no matches and passes.
		foreach (Match match in UrlFunction().Matches(value))
		{
			if (!IsFragment(match.Groups[1].Value))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>style= accepts declarations only: no at-rules, expressions or external references.</summary>
	private static bool SafeStyle(string value)
	{
		// Checked after UrlsAreFragments, so url() targets are already fragments; this rejects
		// at-rules, CSS escapes and the listed keywords anywhere in the value.
		var lower = value.ToLowerInvariant();
		return !lower.Contains('@')
			&& !lower.Contains("expression", StringComparison.Ordinal)
			&& !lower.Contains("behavior", StringComparison.Ordinal)
			&& !lower.Contains('\\')
			&& !lower.Contains("image-set", StringComparison.Ordinal);
	}
}
