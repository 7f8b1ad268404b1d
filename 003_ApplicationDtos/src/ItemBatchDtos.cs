namespace Application.Dtos;

/// <summary>The columns of a table that an item batch can set.</summary>
public sealed class ItemBatchSchemaDto
{
}

/// <summary>A batch to check and count before it runs.</summary>
public sealed class ItemBatchPrepareRequest
{
}

/// <summary>What a prepared batch will do.</summary>
public sealed class ItemBatchPrepareResponse
{
}

/// <summary>A prepared batch to apply to the items.</summary>
public sealed class ItemBatchExecuteRequest
{
}

/// <summary>What an executed batch changed.</summary>
public sealed class ItemBatchExecuteResponse
{
}

/// <summary>An application batch to check and count before it runs.</summary>
public sealed class ItemBatchAppsPrepareRequest
{
}

/// <summary>What a prepared application batch will do.</summary>
public sealed class ItemBatchAppsPrepareResponse
{
}

/// <summary>A prepared application batch to apply.</summary>
public sealed class ItemBatchAppsExecuteRequest
{
}

/// <summary>An application that can be assigned to an asset.</summary>
public sealed class ItemBatchAppCandidateDto
{
}

/// <summary>A collection class offered for an item type.</summary>
public sealed class ItemBatchAppsCollectionClassDto
{
}

/// <summary>A collection of one class for an item type.</summary>
public sealed class ItemBatchAppsCollectionDto
{
}

/// <summary>The details of one application.</summary>
public sealed class ItemBatchAppDetailsDto
{
}
