/*
 * Shapes of the setup wizard endpoints (a step and the advance request), of global properties and
 * their save requests, and of test script templates with their save request, workflow answer and
 * attachment upload.
 */
namespace Application.Dtos;

/// <summary>One step of a setup wizard as the wizard endpoints return it.</summary>
public sealed class WizardStepDto
{
    public string WizardName { get; set; } = "";
    public int Step { get; set; }
    public string Title { get; set; } = "";
    public string? Body { get; set; }
}

/// <summary>The body of POST /wizard/advance.</summary>
public sealed class WizardAdvanceRequest
{
    public string WizardName { get; set; } = "";
    public int Step { get; set; }
}

/// <summary>Global properties as name/value pairs.</summary>
public sealed class GlobalPropertiesResponse
{
    public Dictionary<string, string?> Properties { get; set; } = new();
}

/// <summary>The body of POST /wizard/global-properties.</summary>
public sealed class GlobalPropertiesSaveRequest
{
    public string Collective { get; set; } = "";
    public Dictionary<string, string?> Properties { get; set; } = new();
}

/// <summary>The body of POST /wizard/global-properties-by-name.</summary>
public sealed class GlobalPropertiesByNameSaveRequest
{
    public Dictionary<string, string?> Properties { get; set; } = new();
}

/// <summary>A test script template as GET /test-script-template/{id} returns it.</summary>
public sealed class TestScriptTemplateDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Content { get; set; }
}

/// <summary>The body of POST /test-script-template.</summary>
public sealed class TestScriptTemplateSaveRequest
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Content { get; set; }
}

/// <summary>The new id that duplicate, publish and revert answer with.</summary>
public sealed class TestScriptWorkflowResponse
{
    public int NewId { get; set; }
}

/// <summary>The body of POST /test-script-template/attachment.</summary>
public sealed class TestScriptAttachmentUploadRequest
{
    public string? Table { get; set; }
    public int? ItemId { get; set; }
    public string FileName { get; set; } = "";
    public string? ContentType { get; set; }
    public byte[] Data { get; set; } = [];
}

/// <summary>The stored attachment's id.</summary>
public sealed class TestScriptAttachmentUploadResponse
{
    public int Id { get; set; }
}
