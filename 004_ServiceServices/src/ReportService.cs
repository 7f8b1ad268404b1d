using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>Backs IReportService, which has no members yet.</summary>
public sealed class ReportService : IReportService
{
}
