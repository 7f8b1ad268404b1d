/*
 * The Microsoft 365 CSV import: staging one endpoint's export at a time, its status and user
 * domains, the domain filter, and the licence report build over the staged data.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IM365CsvImportService
{
    Task<M365CsvStatusDto> GetStatusAsync(CancellationToken ct = default);
    Task<M365CsvDomainsDto> GetDomainsAsync(CancellationToken ct = default);
    Task<bool> ClearSavedDomainFilterAsync(CancellationToken ct = default);
    Task<M365CsvUploadResultDto> StageCsvAsync(string endpoint, Stream file, string fileName, CancellationToken ct = default);
    Task<IReadOnlyList<M365DomainFilterOutcomeDto>> ApplyDomainFilterAsync(M365CsvProcessRequestDto? request, string user, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default);
    Task<M365CsvProcessResultDto> ProcessAsync(CancellationToken ct = default, Action<string, int, int>? onProgress = null);
}
