/*
 * Checks SvgSanitizer, which takes SVG bytes and returns cleaned bytes or null. Drawing elements
 * and internal url(#id) references stay, while foreign references, unknown attributes and links
 * together with their content are dropped. Scripts, event handlers, javascript: values,
 * foreignObject, DTDs, non-SVG roots and unclosed XML make the whole document fail.
 */
using System.Text;
using MelvoLia.Core;

namespace MelvoLia.Tests
{
    public class SvgSanitizerTests
    {
        private static string? Sanitize(string svg)
        {
            // A null from the sanitizer passes through as null; otherwise the bytes are read back
            // as UTF-8 text.
            var clean = SvgSanitizer.Sanitize(Encoding.UTF8.GetBytes(svg));
            return clean == null ? null : Encoding.UTF8.GetString(clean);
        }

        [Fact]
        public void KeepsTheDrawingAndInternalReferencesOnly()
        {
            var clean = Sanitize("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 2 2'><linearGradient id='g'/>"
                + "<rect fill='url(#g)' stroke='url(http://x/y)' width='2' data-x='1'/><a><circle r='1'/></a><text>TV</text></svg>")!;

            // The external url() stroke and the data-x attribute are dropped, and the rest of the
            // rect is kept.
            Assert.Contains("<rect fill=\"url(#g)\" width=\"2\" />", clean);
            Assert.Contains("<linearGradient id=\"g\" />", clean);
            Assert.Contains("<text>TV</text>", clean);
            // The circle inside <a> is removed along with the link.
            Assert.DoesNotContain("circle", clean);
        }

        [Fact]
        public void RefusesActiveOrForeignDocuments()
        {
            // JAVA\tSCRIPT: shows that upper case and an embedded tab do not hide a javascript:
            // value.
            var hostile = new[]
            {
                "<svg xmlns='http://www.w3.org/2000/svg'><script>alert(1)</script></svg>",
                "<svg xmlns='http://www.w3.org/2000/svg' onload='alert(1)'/>",
                "<svg xmlns='http://www.w3.org/2000/svg'><g><rect fill='JAVA\tSCRIPT:alert(1)'/></g></svg>",
                "<svg xmlns='http://www.w3.org/2000/svg'><foreignObject/></svg>",
                "<!DOCTYPE svg [<!ENTITY x 'y'>]><svg xmlns='http://www.w3.org/2000/svg'>&x;</svg>",
                "<html xmlns='http://www.w3.org/1999/xhtml'/>",
                "<svg xmlns='http://www.w3.org/2000/svg'>",
            };
            Assert.All(hostile, svg => Assert.Null(Sanitize(svg)));
        }
    }
}
