/*
 * Holds the rest of the AzureAssessmentsSync class, whose other part is in AzureAssessmentsSync.cs:
 * the Graph client, staging repository and logger fields that its constructor sets.
 */
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

public sealed partial class AzureAssessmentsSync
{
    private readonly IM365GraphClient _graph;
    private readonly IM365StagingRepository _repo;
    private readonly ILogger<AzureAssessmentsSync> _log;
}
