using MelvoLia.Licensing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace JellyfinHost
{
    /// <summary>
    /// Stand-in for the licence server. It refuses every request: HTTP 403 with a LicenseFlowResult
    /// whose Status is "refused". No key, setting or date gets past it.
    /// </summary>
    public static class LicenseServerStandIn
    {
        public const string Path = "/LicenseServer";

        public static void MapLicenseServerStandIn(this WebApplication app)
        {
            app.MapPost(Path + "/{action}", (string action) => Results.Json(
                new LicenseFlowResult { Status = "refused", Message = "The licence server stand-in refuses " + action + "." },
                statusCode: StatusCodes.Status403Forbidden));
        }
    }
}
