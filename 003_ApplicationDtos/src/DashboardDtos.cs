/*
 * Plain data shapes for dashboards: the dashboard page's dashboard and item data with the flag,
 * role, snapshot and recipient requests, the task monitor's reports, the target OS settings, the
 * settings page's dashboard duplicate and rename results and class creation, and the Brivelin
 * dashboards with their items, editor schema, drafts, reviews, publishing, versions and objects.
 */
namespace Application.Dtos;

/// <summary>A dashboard with its items, as the dashboard page reads it.</summary>
public sealed class DashboardDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Json, like the other text fields, defaults to an empty string rather than null.
    /// </summary>
    public string Json { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// Bits defaults to the text of an empty JSON object, so it parses even when no flag was ever
    /// set.
    /// </summary>
    public string Bits { get; set; } = "{}";
    /// <summary>
    /// Items starts as an empty list, so a dashboard without items reads as none rather than null.
    /// </summary>
    public List<DashboardItemDto> Items { get; set; } = new();
}

/// <summary>One of a dashboard's items, by the Uuid the editor gives it.</summary>
public sealed class DashboardItemDto
{
    /// <summary>
    /// A string, unlike the numeric DashboardDto.Id.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class DashboardItemDataRequest
{
    public string DashboardItemId { get; set; } = "";
    /// <summary>
    /// Markers is a string-to-string map that stays empty when the request leaves it out.
    /// </summary>
    public Dictionary<string, string> Markers { get; set; } = new();
}

/// <summary>One dashboard item's rows; money values are converted to the display currency.</summary>
public sealed class DashboardItemDataResponse
{
    /// <summary>
    /// Each row maps column names to values, with null for database nulls.
    /// </summary>
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    /// <summary>
    /// Names the keys of Rows that hold money values.
    /// </summary>
    public List<string> MoneyColumns { get; set; } = new();
    public string Currency { get; set; } = "";
}

public sealed class DashboardBitRequest
{
    public string Field { get; set; } = "";
    /// <summary>
    /// State carries the on or off value for the field named in Field.
    /// </summary>
    public bool State { get; set; }
}

public sealed class DashboardRolesRequest
{
    /// <summary>
    /// The roles come as one string, not a list.
    /// </summary>
    public string Roles { get; set; } = "";
}

public sealed class DashboardSnapshotCreateRequest
{
    public string DashRef { get; set; } = "";
    /// <summary>
    /// Only DashRef is required; Name and Data may be null.
    /// </summary>
    public string? Name { get; set; }
    public string? Data { get; set; }
}

public sealed class DashboardSnapshotCreateResponse
{
    /// <summary>
    /// The create call answers with the new snapshot's id alone.
    /// </summary>
    public int Id { get; set; }
}

public sealed class DashboardSnapshotDto
{
    public int Id { get; set; }
    public string DashRef { get; set; } = "";
    public string Name { get; set; } = "";
    public string Data { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    /// <summary>
    /// CreatedAt is never null, unlike the optional dates of the target OS choices.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}

public sealed class DashboardRecipientDto
{
    /// <summary>
    /// A recipient carries the same user fields as ContactUserDto.
    /// </summary>
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Email { get; set; } = "";
}

public sealed class DashboardRecipientAddRequest
{
    public string UserId { get; set; } = "";
}

/// <summary>A report the task monitor holds for a user.</summary>
public sealed class TaskReportDto
{
    public int Id { get; set; }
}

public sealed class TargetOsChoiceDto
{
    public int Id { get; set; }
    /// <summary>
    /// Build, InSupport and both dates are nullable, so a choice can leave them unknown; Future and
    /// NewDevicesOnly always hold a value.
    /// </summary>
    public int? Build { get; set; }
    public string Os { get; set; } = "";
    public string Version { get; set; } = "";
    public bool? InSupport { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public DateTime? EndOfSupport { get; set; }
    public bool Future { get; set; }
    public bool NewDevicesOnly { get; set; }
}

public sealed class TargetOsSettingsDto
{
    /// <summary>
    /// TargetOsId is nullable, and Chosen is a separate flag beside it.
    /// </summary>
    public int? TargetOsId { get; set; }
    public bool Chosen { get; set; }
    public int? DefaultOsId { get; set; }
    public int ClassId { get; set; }
    public int ReadinessClassId { get; set; }
    /// <summary>
    /// The counts are plain ints; among them, only NotSorted is nullable.
    /// </summary>
    public int NewOs { get; set; }
    public int OldOs { get; set; }
    public int NeedsHardware { get; set; }
    public int AppsNotReady { get; set; }
    public int OutOfScope { get; set; }
    public int ModelsClassId { get; set; }
    public int ModelStatusClassId { get; set; }
    public int ObsoleteModels { get; set; }
    public int ObsoleteDevices { get; set; }
    public int? NotSorted { get; set; }
    public List<TargetOsChoiceDto> Choices { get; set; } = new();
}

public sealed class SettingsDashboardDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Type { get; set; } = "";
}

public sealed class DashboardDuplicateRequest
{
    /// <summary>
    /// Every field is optional, so an empty body is a valid request.
    /// </summary>
    public string? Title { get; set; }
    public string? Reference { get; set; }
    public int? MenuParentId { get; set; }
}

public sealed class DashboardDuplicateResultDto
{
    public int Id { get; set; }
    public string Reference { get; set; } = "";
    /// <summary>
    /// MenuId is nullable, while Id and Reference are always set.
    /// </summary>
    public int? MenuId { get; set; }
}

public sealed class DashboardRenameResultDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// ProjectId and ProjectTag are nullable, so a rename result may carry no project.
    /// </summary>
    public int? ProjectId { get; set; }
    public string? ProjectTag { get; set; }
}

public sealed class ClassCreateRequest
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? Description { get; set; }
}

public sealed class ClassCreateResultDto
{
    public int ClassId { get; set; }
    /// <summary>
    /// The new class comes back both by numeric id and by its reference string.
    /// </summary>
    public string ClassRef { get; set; } = "";
}

public sealed class BrivelinItemDataRequest
{
    public int DashboardId { get; set; }
    /// <summary>
    /// The dashboard is named by its numeric id and the item by its Uuid string; Draft asks for the
    /// draft.
    /// </summary>
    public string ItemUuid { get; set; } = "";
    public Dictionary<string, string> Markers { get; set; } = new();
    public bool Draft { get; set; }
}

/// <summary>A dashboard as its page or the editor's preview reads it, the draft when asked.</summary>
public sealed class BrivelinDashboardDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Type { get; set; } = "";
    public string Json { get; set; } = "";
    /// <summary>
    /// IsDraft tells whether the Json read is the draft.
    /// </summary>
    public bool IsDraft { get; set; }
}

/// <summary>The rows of one dashboard item, or why its query failed.</summary>
public sealed class BrivelinItemDataResponse
{
    public List<Dictionary<string, object?>> Rows { get; set; } = new();
    /// <summary>
    /// Rows starts as an empty list unless it is filled.
    /// </summary>
    public string? Error { get; set; }
}

public sealed class BrivelinEditorSchemaDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Json { get; set; } = "";
    /// <summary>
    /// DraftJson is nullable while Json is not, so a schema may come without a draft.
    /// </summary>
    public string? DraftJson { get; set; }
}

public sealed class BrivelinSaveRequest
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string? Description { get; set; }
    public string Json { get; set; } = "";
    public string Title { get; set; } = "";
    public string? RequestData { get; set; }
    public string Reference { get; set; } = "";
    /// <summary>
    /// Description, RequestData and Role are optional; the other fields default to empty values.
    /// </summary>
    public string? Role { get; set; }
}

public sealed class BrivelinSaveResult
{
    public int Id { get; set; }
}

/// <summary>An item's query to try before it is saved.</summary>
public sealed class BrivelinPreviewDataRequest
{
    public string Query { get; set; } = "";
    /// <summary>
    /// Markers pairs names with string values, as in the saved item's data request.
    /// </summary>
    public Dictionary<string, string> Markers { get; set; } = new();
}

public sealed class BrivelinClassOption
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class BrivelinCollectionOption
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string CRef { get; set; } = "";
}

public sealed class BrivelinCollectionRef
{
    public int CollectionId { get; set; }
    public string CRef { get; set; } = "";
    /// <summary>
    /// A collection reference carries its numeric id, its own reference string and its class's
    /// reference string.
    /// </summary>
    public string ClassRef { get; set; } = "";
}

public sealed class BrivelinDraftSaveRequest
{
    public string Json { get; set; } = "";
}

public sealed class BrivelinDraftSaveResult
{
    public int Id { get; set; }
    /// <summary>
    /// SavedBy is nullable, while SavedAt always holds a time.
    /// </summary>
    public string? SavedBy { get; set; }
    public DateTime SavedAt { get; set; }
}

/// <summary>Each draft item run with the test markers; Ok when none failed.</summary>
public sealed class BrivelinDraftReview
{
    /// <summary>
    /// A fresh review has Ok false and no items, so it does not read as passed.
    /// </summary>
    public bool Ok { get; set; }
    public List<BrivelinItemReview> Items { get; set; } = new();
}

public sealed class BrivelinItemReview
{
    public string Uuid { get; set; } = "";
    public int RowCount { get; set; }
    /// <summary>
    /// Error is null unless it is set.
    /// </summary>
    public string? Error { get; set; }
}

public sealed class BrivelinPublishRequest
{
    public string? Note { get; set; }
    /// <summary>
    /// TestMarkers stays an empty map when the request leaves it out.
    /// </summary>
    public Dictionary<string, string> TestMarkers { get; set; } = new();
}

/// <summary>A draft is published only when its review passes.</summary>
public sealed class BrivelinPublishResult
{
    public bool Published { get; set; }
    public int? VersionId { get; set; }
    /// <summary>
    /// Review starts as a fresh review that has not passed, so it is not null when none was set.
    /// </summary>
    public BrivelinDraftReview Review { get; set; } = new();
}

public sealed class BrivelinVersionDto
{
    public int VersionId { get; set; }
    /// <summary>
    /// PublishedBy and Note may be null; PublishedAt always holds a time.
    /// </summary>
    public string? PublishedBy { get; set; }
    public DateTime PublishedAt { get; set; }
    public string? Note { get; set; }
}

public sealed class BrivelinObjectDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    /// <summary>
    /// An object keeps its body as Json text beside its name and type, and the save request carries
    /// the same four fields.
    /// </summary>
    public string Json { get; set; } = "";
}

public sealed class BrivelinObjectSaveRequest
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Json { get; set; } = "";
}
