/*
 * Decides per request whether plan limits are enforced: a non-empty SimMode claim turns
 * enforcement on for that caller, and otherwise the Entitlement:Enforce setting decides. A null
 * user falls through to the setting.
 */
using System.Security.Claims;
using Microsoft.Extensions.Configuration;

namespace API.Entitlement;

/// <summary>
/// Single source of truth for whether per-tenant feature/limit entitlements are enforced.
///
/// Enforcement is an activation switch with two layers:
///   1. Config (<c>Entitlement:Enforce</c>) -- operator opt-in for the whole instance.
///   2. Request context -- a non-empty <c>SimMode</c> claim on the caller's token, which
///      enforces for that request regardless of config.
///
/// Off (the default) is entitlement-off.
/// </summary>
public static class EntitlementEnforcement
{
    public const string EnforceConfigKey = "Entitlement:Enforce";

    /// <summary>
    /// Only the first SimMode claim is read, and any non-empty value, even "false", enforces; a
    /// missing or unparsable setting reads as false.
    /// </summary>
    public static bool IsActive(ClaimsPrincipal? user, IConfiguration cfg) =>
        !string.IsNullOrEmpty(user?.FindFirst("SimMode")?.Value) ||
        cfg.GetValue<bool>(EnforceConfigKey, false);
}
