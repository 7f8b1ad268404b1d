// DTOs of the user tabs, the landing pages and the application inventory views.
namespace Application.Dtos;

/// <summary>Body of a new user comment.</summary>
public sealed class UserCommentCreateRequest
{
    public string? Comment { get; set; }
}

public sealed class UserSystemDto { }
public sealed class UserManagerListDto { }
public sealed class UserAppOwnershipDto { }
public sealed class UserAttributesDto { }
public sealed class UserTrackerDto { }
public sealed class UserCommentsDto { }

public sealed class AssetLandingDto { }
public sealed class ApplicationLandingDto { }
public sealed class AppGroupLandingDto { }
public sealed class UserLandingDto { }
public sealed class AssetInsightsDto { }
public sealed class UserInsightsDto { }
public sealed class ApplicationInsightsDto { }
public sealed class LandingCollectionOptionDto { }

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

public sealed class ApplicationPropertyDto
{
    public string PropertyName { get; set; } = "";
    public string PropertyValue { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>Per-site counters of an application ('AsIs' or 'ToBe') with its parent group.</summary>
public sealed class ApplicationDistributionDto
{
    public string Scope { get; set; } = "";
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public List<ApplicationDistributionRowDto> Rows { get; set; } = new();
    public int Total { get; set; }
}

public sealed class ApplicationDistributionRowDto
{
    public string Name { get; set; } = "";
    public int Count { get; set; }
    public string CollectionId { get; set; } = "";
    public string CollectionClassId { get; set; } = "";
}

/// <summary>Downstream and upstream dependency links plus the apps that can be linked.</summary>
public sealed class ApplicationDependenciesDto
{
    public List<ApplicationDependencyRowDto> DependsOn { get; set; } = new();
    public List<ApplicationDependencyRowDto> IsDependencyFor { get; set; } = new();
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
    public int? VersionCount { get; set; }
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
    public string InstallerTypes { get; set; } = "";
    public string Architectures { get; set; } = "";
    public string Scopes { get; set; } = "";
    public string SilentSwitches { get; set; } = "";
    public string MinimumOs { get; set; } = "";
    public string Elevation { get; set; } = "";
    public string Dependencies { get; set; } = "";
}
