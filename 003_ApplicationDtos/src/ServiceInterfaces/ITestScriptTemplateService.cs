/*
 * Test script templates: get, save, delete and duplicate a template, publish it, revert a published
 * copy, delete a published copy (with a scriptOnly switch), and upload or delete an attachment.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Test script templates, their published copies and attachments, as TestScriptTemplateController calls them.</summary>
public interface ITestScriptTemplateService
{
    Task<TestScriptTemplateDto?> GetAsync(int id, CancellationToken ct = default);
    Task<int> SaveAsync(TestScriptTemplateSaveRequest req, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<int> DuplicateAsync(int id, CancellationToken ct = default);
    Task<int> PublishAsync(int id, CancellationToken ct = default);
    Task<int> RevertAsync(int publishedId, CancellationToken ct = default);
    Task DeletePublishedAsync(int publishedId, bool scriptOnly, CancellationToken ct = default);
    Task<int> UploadAttachmentAsync(TestScriptAttachmentUploadRequest req, string authUser, CancellationToken ct = default);
    Task DeleteAttachmentAsync(int fileId, CancellationToken ct = default);
}
