using System;
using System.IO;

namespace MelvoLia.Platform
{
    public static class AccessPathRewrite
    {
        /// <summary>
        /// Returns null to pass through, "redirect:&lt;url&gt;" or "rewrite:&lt;path&gt;". Example:
        /// base "/jf", slug "tv", path "/jf/web/tv/app.js" gives "rewrite:/jf/MelvoLia/app.js".
        /// </summary>
        public static string? Decide(string path, string baseUrl, string slug, Func<string, bool> existsInWeb)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(slug))
                return null;

            var prefix = baseUrl.TrimEnd('/') + "/web/" + slug;
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;

            var rest = path.Substring(prefix.Length);
            // Prevents "/web/tvx" from matching slug "tv".
            if (rest.Length > 0 && rest[0] != '/')
                return null;

            // A real file or folder with that name in the web root is never shadowed.
            if (existsInWeb(slug))
                return null;

            // "/web/tv" is redirected to "/web/tv/" so relative asset URLs resolve under the slug.
            if (rest.Length == 0)
                return "redirect:" + prefix + "/";

            var file = rest.Substring(1);
            if (file.Length == 0)
                file = "index.html";
            // Only single flat file names are served; nested paths and ".." are refused.
            if (file.Contains('/', StringComparison.Ordinal) || file.Contains("..", StringComparison.Ordinal))
                return null;

            return "rewrite:" + baseUrl.TrimEnd('/') + "/MelvoLia/" + file;
        }

        /// <summary>
        /// True when the web root holds a file or folder named <paramref name="slug"/>.
        /// </summary>
        public static bool ExistsInWeb(string? webPath, string slug)
        {
            return !string.IsNullOrEmpty(webPath) && (Directory.Exists(Path.Combine(webPath, slug)) || File.Exists(Path.Combine(webPath, slug)));
        }
    }
}
