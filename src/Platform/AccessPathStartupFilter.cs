/*
 * Adds an early middleware that maps requests under the web client path with a configured slug
 * onto another path. For each request whose path contains "/web/", Apply asks
 * AccessPathRewrite.Decide for an answer. A redirect answer ends the request with a 302, a rewrite
 * answer changes the request path and lets the pipeline continue, and no answer leaves the request
 * alone. Any exception inside Apply is swallowed, so the request proceeds unchanged.
 */
using System;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Common.Net;
using MelvoLia.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace MelvoLia.Platform
{
    public sealed class AccessPathStartupFilter : IStartupFilter
    {
        private readonly IServerConfigurationManager _config;

        public AccessPathStartupFilter(IServerConfigurationManager config)
        {
            _config = config;
            // Constructing the filter also points the localizer at this server configuration.
            Localization.Localizer.Use(config);
        }

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return app =>
            {
                // This is registered before next(app), so it runs ahead of middleware added by
                // later filters.
                app.Use(async (context, nextMiddleware) =>
                {
                    try
                    {
                        if (Apply(context))
                            return;
                    }
                    catch (Exception)
                    {
                    }
                    await nextMiddleware(context);
                });
                next(app);
            };
        }

        private bool Apply(HttpContext context)
        {
            var config = Plugin.Instance?.Configuration;
            var path = context.Request.Path.Value;
            if (config == null || path == null || path.IndexOf("/web/", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            var webPath = _config.ApplicationPaths.WebPath;
            var decision = AccessPathRewrite.Decide(
                path,
                _config.GetNetworkConfiguration().BaseUrl ?? string.Empty,
                Branding.Slug(config.AccessSlug),
                slug => AccessPathRewrite.ExistsInWeb(webPath, slug));

            if (decision == null)
                return false;
            if (decision.StartsWith("redirect:", StringComparison.Ordinal))
            {
                context.Response.StatusCode = StatusCodes.Status302Found;
                // The original query string is kept: "/jf/web/tv?a=1" redirects to
                // "/jf/web/tv/?a=1".
                context.Response.Headers.Location = decision.Substring("redirect:".Length) + context.Request.QueryString;
                return true;
            }

            // Returning false after a rewrite lets later middleware handle the new path.
            context.Request.Path = decision.Substring("rewrite:".Length);
            return false;
        }
    }
}
