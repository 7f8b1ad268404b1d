/*
 * Declares the plain data shapes passed between the API, its frontend and the connector service,
 * with no behaviour beyond three counters computed on ConnectorRunOutcomeDto. Sign-in and
 * device-code records carry one step's values each, and ConnectorRunOutcomeDto groups one
 * ConnectorEndpointOutcome per endpoint. The CSV import classes nest: the status DTO holds
 * endpoint and optional-file lists, and the domains DTO holds filter values plus a saved filter.
 * No state is shared between types, and list members start empty so new instances never hold null
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Application.Dtos;

// ─── Delegated Graph auth (shared by SharePoint + Mail) ───────────────────────
// Interactive authorization-code + PKCE + loopback flow. Delegated auth IS
// supported by the connector service; the connector
// cannot open a browser, so the frontend performs the interactive sign-in and
// hands results back here.

public sealed record DelegatedAuthRequest(
    string AuthorizationUrl,   // the URL the frontend opens in the customer's browser
    string State,              // opaque anti-forgery token round-tripped to /delegated-complete
    string CodeVerifier);      // PKCE verifier round-tripped back to /delegated-complete

/// <summary>
/// Immutable positional record, so both values are fixed at construction and compared by value.
/// </summary>
public sealed record DelegatedSignInResult(
    string UserPrincipalName,  // e.g. "admin@contoso.com"
    string TenantId);

// ─── M365 device-code re-authorization (Settings → M365 Access → Connect) ─────
// RFC 8628 device-code flow against the tenant's OWN Entra app (redirectless —
// no loopback). Two round trips: start hands back a code the officer types at
// microsoft.com/devicelogin; poll blocks until signed in, then persists the
// connection on the connector service.

public sealed record DeviceCodeStartResult(
    string VerificationUri,   // where the officer signs in, e.g. https://microsoft.com/devicelogin
    string UserCode,          // the code they type there
    string Message,           // human-readable instructions from the connector
    DateTimeOffset ExpiresOn);

// ─── SharePoint endpoint-test outcome ─────────────────────────────────────────
// One row per resolved endpoint in the connector's EndpointSmokeResult report.
// All reads are GET and staging-only (matches the Entra/Intune/Defender stances);
// SharePoint CSOM writes are banned in the connector service.
public sealed record ConnectorEndpointOutcome(
    string Endpoint,   // "McasFiles", "McasAlerts", "EnterpriseApps", "SpSites", "LicenseActivations",
                       //  "Users", "Licenses", "Devices", "DefenderAlerts", "AuditLogs"
    bool Success,
    int Rows,          // rows in the response (0 on failure)
    string Error,      // null on success
    string Note = null); // optional — e.g. extra followed usage pages, so an officer sees a complete result

// Mirrors the connector's RunOutcomeDto. outcome.Source is the DATA endpoint the
// token still targets (the MCAS tenant host) — a /discover probe against a vanity
// host reports non-Success and is NOT proof the vanity host fails for /investigate.
public sealed class ConnectorRunOutcomeDto
{
    /// <summary>
    /// Identifies the run this outcome reports on; Guid.Empty unless assigned.
    /// </summary>
    public Guid RunId { get; set; }
    public string Source { get; set; }
    public bool ProcessingEnabled { get; set; }
    public string PipeStatus { get; set; }
    public string PipeName { get; set; }
    /// <summary>
    /// Starts as an empty list, so the three derived counters read 0 on a fresh instance instead of
    /// failing.
    /// </summary>
    public List<ConnectorEndpointOutcome> Endpoints { get; set; } = new();
    /// <summary>
    /// Set by whoever fills the DTO; unlike the counters below, it is not derived from Endpoints.
    /// </summary>
    public int SectionsLoaded { get; set; }

    // Intune-held signal: the devices the Defender endpoints could not match to a
    // triage_objects.id because the corpus lives under a different id scheme. An
    // honest number, not a failure — null when a run with no Intune-held rows makes
    // it meaningless (the column only means something after an Intune application run).
    public long? IntuneInstallsHeld { get; set; }

    // Derived completion metrics — computed from Endpoints (read-only properties),
    // so tenant status can report a clean "x of y passed" beside the boolean.
    public int SucceededCount => Endpoints.Count(e => e.Success);
    /// <summary>
    /// Recounted from Endpoints on every read, so SucceededCount plus FailedCount always equals
    /// Endpoints.Count. Endpoints must be non-null when any of these counters is read.
    /// </summary>
    public int FailedCount => Endpoints.Count(e => !e.Success);
    /// <summary>
    /// Only successful rows are summed. For example, Users succeeds with 120 rows, Devices succeeds
    /// with 30, and Licenses fails with any Rows value: the result is 150. Enumerable.Sum over int
    /// is checked, so a total past int.MaxValue throws OverflowException.
    /// </summary>
    public int RowsLanded => Endpoints.Where(e => e.Success).Sum(e => e.Rows);
}

// ─── Entra SKU display-name lookup (Licensing panel inline info link) ─
// Live-first / cache-fallback result of resolving a Microsoft license SKU GUID to
// its marketing display name + part number — exactly what the per-tenant Test panel
// shows inline as a fallback. Source-agnostic; srvSkuReference does not pass a URL
// (the fallback is the Microsoft Learn CSV).
public sealed class O365SkuLookupDto
{
    /// <summary>
    /// All three are nullable strings with no defaults, so any field not filled serialises as null.
    /// </summary>
    public string ProductDisplayName { get; set; }   // e.g. "Exchange Online (Plan 1)"
    /// <summary>
    /// Kept as text rather than Guid, so the identifier is passed through exactly as it was
    /// supplied.
    /// </summary>
    public string SkuId { get; set; }
    public string SkuPartNumber { get; set; }        // e.g. "EXCHANGEENTERPRISE"
}

// ─── M365 CSV export import ─────────────────
// Manual export-upload path, permanent twin of the connector ingest in
// PipelineService. Mirrors SharePointCsvEndpointDto's shape + fixed slot keys.
public sealed class M365CsvEndpointDto                 // POCO list-item shape (parity)
{
    /// <summary>
    /// Defaults to an empty string rather than null, like Title and Description; the remaining
    /// string members default to null.
    /// </summary>
    public string Endpoint { get; set; } = "";         // "EntraUsers" | "EntraSkuReference" | "MigrationRecords"
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string CsvSourceUrl { get; set; }           // Microsoft source link (omit when null)
    public string HowTo { get; set; }
    public string FileName { get; set; }               // single-file endpoints only
    public string FileMatch { get; set; }              // "any" | "exportTriageUsers"
    public bool Required { get; set; }
    public bool Derivable { get; set; }
    public bool Staged { get; set; }
    public int RowCount { get; set; }
    /// <summary>
    /// A preformatted string rather than a DateTime, so its format is whatever the producer writes.
    /// </summary>
    public string StagedUtc { get; set; }
}

public sealed class M365CsvStatusDto
{
    /// <summary>
    /// Both lists start empty, so a status with nothing staged serialises as empty arrays rather
    /// than null.
    /// </summary>
    public List<M365CsvEndpointDto> Endpoints { get; set; } = new();
    public List<M365CsvOptionalFileDto> OptionalFiles { get; set; } = new();
    public string ImportRunId { get; set; }            // latest RunKey == "M365-..."
    public bool HasM365Files { get; set; }
    /// <summary>
    /// A plain flag set by the producer; nothing here derives it from Staged or Required.
    /// </summary>
    public bool CanProcess { get; set; }
}

public sealed class M365CsvOptionalFileDto             // slot-identified, not file-named
{
    /// <summary>
    /// Identifies the slot by key, so the uploaded file's own name does not decide which slot it
    /// fills.
    /// </summary>
    public string Key { get; set; } = "";              // "PrimaryEntityInventory" | "GuestEntityInventory"
    public string SourceTable { get; set; } = "";
    public bool Staged { get; set; }
    public int RowCount { get; set; }
}

public sealed class M365CsvUploadResultDto
{
    public string ImportRunId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public int RowCount { get; set; }
    /// <summary>
    /// Starts empty, so an upload that yields no derived entries returns an empty array.
    /// </summary>
    public List<string> Derived { get; set; } = new();
}

public sealed class M365CsvProcessResultDto
{
    /// <summary>
    /// The only member; the process result reports a count and nothing per endpoint.
    /// </summary>
    public int SectionsProcessed { get; set; }
}

// Domain filtering (POST /import/m365-csv/domains)
public sealed class M365CsvDomainsDto
{
    public bool UsersStaged { get; set; }
    public int TotalUsers { get; set; }
    /// <summary>
    /// Starts empty; its elements use ImportFilterValueDto, whose shape is not declared in this
    /// file.
    /// </summary>
    public List<ImportFilterValueDto> Domains { get; set; } = new();
    /// <summary>
    /// Has no initialiser, unlike the list members, so it stays null unless assigned.
    /// </summary>
    public SavedM365DomainFilterDto SavedFilter { get; set; }
    /// <summary>
    /// Separate from SavedFilter.Domains, so the applied domains and the saved ones can differ in
    /// one response.
    /// </summary>
    public List<string> AppliedDomains { get; set; } = new();
}
public sealed class SavedM365DomainFilterDto
{
    /// <summary>
    /// The list and both strings default to empty values, so a saved filter never carries null
    /// members.
    /// </summary>
    public List<string> Domains { get; set; } = new();
    public string SavedBy { get; set; } = "";
    public string SavedUtc { get; set; } = "";
}
public sealed class M365CsvProcessRequestDto
{
    /// <summary>
    /// Not initialised, so a JSON body that omits the property deserialises to null, which differs
    /// from an explicit empty list.
    /// </summary>
    public List<string> Domains { get; set; }     // null = apply no domain filter
    /// <summary>
    /// Defaults to false when the request omits it.
    /// </summary>
    public bool SaveFilter { get; set; }
}
public sealed class M365DomainFilterOutcomeDto
{
    public string Endpoint { get; set; } = "";
    /// <summary>
    /// Two raw counts for one endpoint; the class computes no difference between them, so any
    /// before-and-after delta is left to the consumer.
    /// </summary>
    public int Before { get; set; }
    public int After { get; set; }
}

// Row shape — mirrors the connector's M365LicensingRow field-for-field and is the
// SAME row object the staging-boundary capture writes into M365LicensingCatalogSeed
// (so the Test-panel fallback is just a cache read, no translation). The Test panel
// binds key `product`. The per-tenant Licensing panel filters this list purely by
// substring-contains on ProductDisplayName (case-insensitive), e.g. "Exchange".
public sealed record M365LicensingRow(
    string ProductDisplayName,
    string StringId,
    string Guid,
    string ServicePlanName,
    string ServicePlanId,
    string ServicePlansIncludedFriendlyNames);
