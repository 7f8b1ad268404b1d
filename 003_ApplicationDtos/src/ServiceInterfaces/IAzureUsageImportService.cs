/*
 * The Azure usage import: loads a usage file into the daily usage table, then processes it and
 * runs the ConnectorAzure pipe.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IAzureUsageImportService
{
    Task<AzureUsageImportResultDto> LoadAsync(Stream file, string fileName, CancellationToken ct = default);
    Task<AzureUsageProcessResultDto> ProcessAsync(Action<int>? onPipeRun, CancellationToken ct = default);
}
