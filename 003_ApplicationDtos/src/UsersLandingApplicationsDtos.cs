/*
 * Plain data shapes for the user profile tabs (system, managers, app ownership, attributes, tracker
 * and comments), the landing and insight pages of assets, applications, application groups and
 * users, and an application's attributes, distribution, dependencies and product information.
 */
// DTOs of the user tabs, the landing pages and the application inventory views.
namespace Application.Dtos;

/// <summary>Body of a new user comment.</summary>
public sealed class UserCommentCreateRequest
{
    /// <summary>
    /// Nullable, so a request body without the field binds to null; nothing in this type trims the
    /// text or rejects an empty one.
    /// </summary>
    public string? Comment { get; set; }
}

/// <summary>
/// Every string property in these shapes starts as "" and every list as an empty list, so an
/// instance that is only partly filled serializes empty values rather than nulls.
/// </summary>
public sealed class UserSystemDto { public string UserId { get; set; } = ""; public string ComputerName { get; set; } = ""; }
public sealed class UserManagerListDto { public List<UserManagerDto> Managers { get; set; } = new(); }
public sealed class UserAppOwnershipDto { public List<string> ApplicationIds { get; set; } = new(); }
public sealed class UserAttributesDto { public List<ApplicationPropertyDto> Properties { get; set; } = new(); }
/// <summary>
/// The tracker reuses ApplicationPropertyDto, so its entries have the same name, value and source
/// shape as the attributes tab.
/// </summary>
public sealed class UserTrackerDto { public List<ApplicationPropertyDto> Entries { get; set; } = new(); }
public sealed class UserManagerDto { public string UserId { get; set; } = ""; public string UserName { get; set; } = ""; }
/// <summary>
/// CreatedAt has no initializer, so a comment that is never filled in carries DateTime.MinValue,
/// and CommentId carries 0.
/// </summary>
public sealed class UserCommentDto { public int CommentId { get; set; } public string Comment { get; set; } = ""; public string CreatedBy { get; set; } = ""; public DateTime CreatedAt { get; set; } }
public sealed class UserCommentsDto { public List<UserCommentDto> Comments { get; set; } = new(); }

public sealed class AssetLandingDto { public string AssetId { get; set; } = ""; public string Name { get; set; } = ""; public string UserId { get; set; } = ""; }
public sealed class ApplicationLandingDto { public string ApplicationId { get; set; } = ""; public string Name { get; set; } = ""; public string AppGroupName { get; set; } = ""; }
/// <summary>
/// AppCount defaults to 0, so a count that was never set cannot be told apart from a group with no
/// applications.
/// </summary>
public sealed class AppGroupLandingDto { public int AppGroupId { get; set; } public string Name { get; set; } = ""; public int AppCount { get; set; } }
public sealed class UserLandingDto { public string UserId { get; set; } = ""; public string UserName { get; set; } = ""; public string Email { get; set; } = ""; }
public sealed class AssetInsightsDto { public string AssetId { get; set; } = ""; public int AppCount { get; set; } }
public sealed class UserInsightsDto { public string UserId { get; set; } = ""; public int AssetCount { get; set; } }
public sealed class ApplicationInsightsDto { public string ApplicationId { get; set; } = ""; public int AssetCount { get; set; } }
/// <summary>
/// CollectionId is an int here, while ApplicationDistributionRowDto holds collection ids as
/// strings, so matching the two needs a conversion.
/// </summary>
public sealed class LandingCollectionOptionDto { public int CollectionId { get; set; } public string Name { get; set; } = ""; public string ClassName { get; set; } = ""; }

/// <summary>An application's flag attributes and 'Data' properties.</summary>
public sealed class ApplicationAttributesDto
{
    public List<ApplicationBitDto> Bits { get; set; } = new();
    public List<ApplicationPropertyDto> Properties { get; set; } = new();
}

/// <summary>One flag attribute with its group colour; Value is "1" when set.</summary>
public sealed class ApplicationBitDto
{
    public string Group { get; set; } = "";
    public string Attribute { get; set; } = "";
    public string Value { get; set; } = "";
    public string Rgb { get; set; } = "";
}

/// <summary>
/// This one shape backs the user attributes tab, the user tracker tab and the application 'Data'
/// properties.
/// </summary>
public sealed class ApplicationPropertyDto
{
    public string PropertyName { get; set; } = "";
    public string PropertyValue { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>Per-site counters of an application ('AsIs' or 'ToBe') with its parent group.</summary>
public sealed class ApplicationDistributionDto
{
    /// <summary>
    /// Scope is a plain string; nothing in the type limits it to 'AsIs' or 'ToBe'.
    /// </summary>
    public string Scope { get; set; } = "";
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public List<ApplicationDistributionRowDto> Rows { get; set; } = new();
    /// <summary>
    /// Total is a separate field; nothing here keeps it equal to the sum of the Count values in
    /// Rows.
    /// </summary>
    public int Total { get; set; }
}

public sealed class ApplicationDistributionRowDto
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// Both ids are strings, so the text is carried as given and is not checked as a number.
    /// </summary>
    public string CollectionId { get; set; } = "";
    public string CollectionClassId { get; set; } = "";
}

/// <summary>Downstream and upstream dependency links plus the apps that can be linked.</summary>
public sealed class ApplicationDependenciesDto
{
    public List<ApplicationDependencyRowDto> DependsOn { get; set; } = new();
    public List<ApplicationDependencyRowDto> IsDependencyFor { get; set; } = new();
    /// <summary>
    /// Each linkable app carries only its id, with no name or deploy type.
    /// </summary>
    public List<ApplicationDependencyOptionDto> AvailableApps { get; set; } = new();
}

public sealed class ApplicationDependencyRowDto
{
    public string AppId { get; set; } = "";
    public string LocalId { get; set; } = "";
    public string DeployType { get; set; } = "";
}

public sealed class ApplicationDependencyOptionDto
{
    public string ApplicationId { get; set; } = "";
}

/// <summary>An application's package-catalogue match and version freshness.</summary>
public sealed class ApplicationProductInfoDto
{
    /// <summary>
    /// Every bool defaults to false and every string to "", so when no catalogue match exists the
    /// match and version fields read as false or empty rather than null.
    /// </summary>
    public string ApplicationId { get; set; } = "";
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public bool CatalogueLoaded { get; set; }
    public bool Matched { get; set; }
    public string MatchedBy { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string PackageName { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string ShortDescription { get; set; } = "";
    public string License { get; set; } = "";
    public string LicenseUrl { get; set; } = "";
    public string PublisherUrl { get; set; } = "";
    public string PackageUrl { get; set; } = "";
    /// <summary>
    /// VersionCount, VersionsBehind and LinesBehind are the only nullable fields, so an unknown
    /// count stays null and is kept apart from a real 0.
    /// </summary>
    public int? VersionCount { get; set; }
    /// <summary>
    /// FirstSeen, VersionDate, LatestDate and LastNewVersion are strings, not DateTime, so their
    /// format is whatever the producer writes and nothing here parses them.
    /// </summary>
    public string FirstSeen { get; set; } = "";
    public bool InRepo { get; set; }
    public bool VersionFound { get; set; }
    public string VersionDate { get; set; } = "";
    public bool DateExact { get; set; }
    public bool AboveLatest { get; set; }
    public string LatestVersion { get; set; } = "";
    public string LatestDate { get; set; } = "";
    public string LastNewVersion { get; set; } = "";
    public int? VersionsBehind { get; set; }
    public int? LinesBehind { get; set; }
    public bool SelfUpdating { get; set; }
    public bool NativeDeploy { get; set; }
    /// <summary>
    /// InstallerTypes, Architectures, Scopes and SilentSwitches are each one string rather than a
    /// list, so any several values share a single text field.
    /// </summary>
    public string InstallerTypes { get; set; } = "";
    public string Architectures { get; set; } = "";
    public string Scopes { get; set; } = "";
    public string SilentSwitches { get; set; } = "";
    public string MinimumOs { get; set; } = "";
    public string Elevation { get; set; } = "";
    public string Dependencies { get; set; } = "";
}
