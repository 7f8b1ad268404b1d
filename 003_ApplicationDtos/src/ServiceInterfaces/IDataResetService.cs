/*
 * Previews what clearing the data would remove, and clears it in the acting user's name.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Previews and clears the application data, as DataResetController calls it.</summary>
public interface IDataResetService
{
    Task<DataResetImpactDto> GetImpactAsync(CancellationToken ct);
    Task<DataResetResultDto> ResetAsync(string userName, CancellationToken ct);
}
