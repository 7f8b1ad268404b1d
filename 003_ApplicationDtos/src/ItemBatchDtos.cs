/*
 * Requests and answers of item batches: the settable columns of a table, the prepare and execute
 * steps of a batch that sets one column over a list of items, and the batches that assign an
 * application to assets, with the candidate applications, collection classes, collections and
 * application details they show.
 */
namespace Application.Dtos;

/// <summary>The columns of a table that an item batch can set.</summary>
public sealed class ItemBatchSchemaDto
{
    public string TableRef { get; set; } = "";
    public string? KeyColumn { get; set; }
    public List<ItemBatchColumnDto> Columns { get; set; } = new();
}

/// <summary>One settable column; its type is given in dev mode only.</summary>
public sealed class ItemBatchColumnDto
{
    public string Name { get; set; } = "";
    public string? DataType { get; set; }
}

/// <summary>A batch to check and count before it runs.</summary>
public sealed class ItemBatchPrepareRequest
{
    public string TableRef { get; set; } = "";
    public string Column { get; set; } = "";
    public string? Value { get; set; }
    public List<string> ItemIds { get; set; } = new();
}

/// <summary>What a prepared batch will do.</summary>
public sealed class ItemBatchPrepareResponse
{
    public int? BatchId { get; set; }
    public string? Error { get; set; }
    public int ItemCount { get; set; }
    public int ChangeCount { get; set; }
}

/// <summary>A prepared batch to apply to the items.</summary>
public sealed class ItemBatchExecuteRequest
{
    public int BatchId { get; set; }
}

/// <summary>What an executed batch changed.</summary>
public sealed class ItemBatchExecuteResponse
{
    public string? Error { get; set; }
    public List<string> ChangedIds { get; set; } = new();
    public string? Sql { get; set; }
}

/// <summary>An application batch to check and count before it runs.</summary>
public sealed class ItemBatchAppsPrepareRequest
{
    public string ApplicationId { get; set; } = "";
    public List<string> AssetIds { get; set; } = new();
}

/// <summary>What a prepared application batch will do.</summary>
public sealed class ItemBatchAppsPrepareResponse
{
    public int? BatchId { get; set; }
    public string? Error { get; set; }
    public int AssetCount { get; set; }
    public int NewCount { get; set; }
}

/// <summary>A prepared application batch to apply.</summary>
public sealed class ItemBatchAppsExecuteRequest
{
    public int BatchId { get; set; }
}

/// <summary>An application that can be assigned to an asset.</summary>
public sealed class ItemBatchAppCandidateDto
{
    public string ApplicationId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
}

/// <summary>A collection class offered for an item type.</summary>
public sealed class ItemBatchAppsCollectionClassDto
{
    public int CollectionClassId { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
}

/// <summary>A collection of one class for an item type.</summary>
public sealed class ItemBatchAppsCollectionDto
{
    public int CollectionId { get; set; }
    public string Name { get; set; } = "";
    public string? Owner { get; set; }
    public bool IsMine { get; set; }
}

/// <summary>The details of one application.</summary>
public sealed class ItemBatchAppDetailsDto
{
    public string ApplicationId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public int AssetCount { get; set; }
}
