/*
 * Service interfaces for reading and adding comments on a record, the current display currency,
 * the collection editor's types, classes and collections, and the list of all collection classes.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface ICommentService
{
    Task<List<CommentDto>> GetCommentsAsync(string table, string recordId, CancellationToken ct = default);
    Task<List<CommentDto>> AddCommentAsync(string table, string recordId, string comment, string user, CancellationToken ct = default);
}

public interface ICurrencyService
{
    Task<CurrencyDto> GetCurrentAsync(CancellationToken ct = default);
}

public interface ICollectionEditorService
{
    Task<List<string>> GetTypesAsync(CancellationToken ct = default);
    Task<List<CollectionClassDto>> GetClassesAsync(string type, CancellationToken ct = default);
    Task<List<CollectionDto>> GetCollectionsAsync(string type, int classId, string userId, int roleId, CancellationToken ct = default);
}

public interface IACollectionClassService
{
    Task<List<CollectionClassDto>> GetAllAsync();
}
