/*
 * Exposes the license page to elevated callers under MelvoLia/License. GET returns the status
 * object that LicenseEntryPoint keeps and updates after each check and action. Each POST hands a
 * request object to RunAsync. RunAsync takes the action's name from the object's type, not from
 * the route: PostLicenseRollback becomes "rollback". The actions without a body build an empty
 * request for that reason.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MelvoLia.Licensing
{
    /// <summary>
    /// The license page's status and actions; each action goes through <see cref="LicenseEntryPoint"/>.
    /// </summary>
    [ApiController]
    [Route("MelvoLia/License")]
    [Authorize(Policy = "RequiresElevation")]
    public sealed class LicenseController : ControllerBase
    {
        private readonly LicenseEntryPoint _license;

        public LicenseController(LicenseEntryPoint license)
        {
            _license = license;
        }

        /// <summary>
        /// This is the live object that CheckAsync and RunAsync change, so it shows the last check
        /// and the last action.
        /// </summary>
        [HttpGet]
        public LicenseStatusDto Get() => _license.Status;

        [HttpPost("Trial")]
        public Task<LicenseFlowResult> Trial([FromBody] PostLicenseTrial request) => _license.RunAsync(request);

        [HttpPost("Checkout")]
        public Task<LicenseFlowResult> Checkout([FromBody] PostLicenseCheckout request) => _license.RunAsync(request);

        [HttpPost("Activate")]
        public Task<LicenseFlowResult> Activate([FromBody] PostLicenseActivate request) => _license.RunAsync(request);

        [HttpPost("Check")]
        public Task<LicenseFlowResult> Check() => _license.RunAsync(new PostLicenseCheck());

        [HttpPost("Deactivate")]
        public Task<LicenseFlowResult> Deactivate() => _license.RunAsync(new PostLicenseDeactivate());

        [HttpPost("Claim")]
        public Task<LicenseFlowResult> Claim() => _license.RunAsync(new PostLicenseClaim());

        [HttpPost("Rollback")]
        public Task<LicenseFlowResult> Rollback() => _license.RunAsync(new PostLicenseRollback());

        [HttpPost("Update")]
        public Task<LicenseFlowResult> Update() => _license.RunAsync(new PostLicenseUpdate());

        /// <summary>
        /// Forget only clears the stored key on this server; nothing is sent to the licence server.
        /// </summary>
        [HttpPost("Forget")]
        public Task<LicenseFlowResult> Forget() => _license.RunAsync(new PostLicenseForget());
    }
}
