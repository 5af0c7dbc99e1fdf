/*
 * Plain data shapes for the licensing feature: request bodies for trial, checkout and key
 * activation, a set of empty request types, a flow result and a full status snapshot. They hold no
 * logic. Every non-nullable string starts with a value, so a freshly constructed instance can be
 * used without further setup. Optional values use nullable types, so "not set" can be told apart
 * from false, zero or empty.
 */
using System;
using System.Collections.Generic;

namespace MelvoLia.Licensing
{
    public sealed class GetLicenseStatus { }

    public sealed class PostLicenseTrial
    {
        public string Email { get; set; } = string.Empty;
        /// <summary>
        /// The trial body names these fields Plan and PlanProduct, while the checkout body below
        /// uses Kind and Product and starts from a different product default.
        /// </summary>
        public string Plan { get; set; } = "monthly";
        public string PlanProduct { get; set; } = "jf-bundle";
        public string Locale { get; set; } = "en";
    }

    public sealed class PostLicenseCheckout
    {
        public string Email { get; set; } = string.Empty;
        public string Kind { get; set; } = "monthly";
        public string Product { get; set; } = "jf-tvapp";
        public string Locale { get; set; } = "en";
    }

    public sealed class PostLicenseActivate
    {
        public string Key { get; set; } = string.Empty;
    }

    /// <summary>
    /// These request types declare no members, so they differ from one another only by their type.
    /// </summary>
    public sealed class PostLicenseCheck { }
    public sealed class PostLicenseDeactivate { }
    public sealed class PostLicenseClaim { }
    public sealed class PostLicenseRollback { }
    public sealed class PostLicenseUpdate { }
    public sealed class PostLicenseForget { }

    public sealed class LicenseFlowResult
    {
        public string Status { get; set; } = string.Empty;
        public string? CheckoutUrl { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Errors maps each key to an array of messages and stays null when nothing sets it.
        /// </summary>
        public Dictionary<string, string[]>? Errors { get; set; }
    }

    public sealed class LicenseStatusDto
    {
        public string Mode { get; set; } = string.Empty;
        public bool AllowsFull { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string? Cause { get; set; }
        public string? KeyMasked { get; set; }
        public string? Kind { get; set; }
        public string? Status { get; set; }
        public string Product { get; set; } = "jf-tvapp";
        /// <summary>
        /// Defaults to LicenseConfig.PluginVersion as evaluated by the property initializer when
        /// each instance is constructed.
        /// </summary>
        public string PluginVersion { get; set; } = LicenseConfig.PluginVersion;
        public string ServerId { get; set; } = string.Empty;
        public DateTimeOffset? ExpiresAt { get; set; }
        public DateTimeOffset? GraceUntil { get; set; }
        public DateTimeOffset? UpdatesUntil { get; set; }
        public DateTimeOffset? LastCheckAt { get; set; }
        public DateTimeOffset? LastCheckOkAt { get; set; }
        public string? LastError { get; set; }
        public string? CheckoutUrl { get; set; }
        public bool ClaimPending { get; set; }
        public string[] Products { get; set; } = Array.Empty<string>();
        public string AccountUrl { get; set; } = "https://store.example/account";
        public string PricingUrl { get; set; } = "https://store.example/pricing";
        public string? LatestVersion { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool LatestDownloadAllowed { get; set; }
        public string? LockedRunning { get; set; }
        public string? RollbackVersion { get; set; }
        public bool RollbackAllowed { get; set; }
        public string? LatestReason { get; set; }
        public string? ActionError { get; set; }
        /// <summary>
        /// AutoUpdate is a nullable bool, so null (not set) stays distinct from an explicit false.
        /// </summary>
        public bool? AutoUpdate { get; set; }
        public string? UpgradeUrl { get; set; }
        public string? LastAction { get; set; }
        public bool AutoSendLogs { get; set; }
        public DateTimeOffset? LastLogUploadAt { get; set; }
    }
}
