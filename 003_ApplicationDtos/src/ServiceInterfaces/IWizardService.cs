/*
 * Setup wizards and global properties: starting a wizard (optionally reset), reading a step and
 * advancing, and reading and saving global properties by collective or by name.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Setup wizards and global properties, as WizardController calls them.</summary>
public interface IWizardService
{
    Task<WizardStepDto?> GetStartAsync(string wizard, bool reset, CancellationToken ct = default);
    Task<WizardStepDto?> GetStepAsync(string wizard, int step, CancellationToken ct = default);
    Task<WizardStepDto?> AdvanceAsync(WizardAdvanceRequest request, CancellationToken ct = default);
    Task<GlobalPropertiesResponse> GetGlobalPropertiesAsync(string collective, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetGlobalPropertyCollectivesAsync(CancellationToken ct = default);
    Task SaveGlobalPropertiesAsync(GlobalPropertiesSaveRequest request, CancellationToken ct = default);
    Task<GlobalPropertiesResponse> GetGlobalPropertiesByNamesAsync(IReadOnlyList<string> names, CancellationToken ct = default);
    Task SaveGlobalPropertiesByNameAsync(GlobalPropertiesByNameSaveRequest request, CancellationToken ct = default);
}
