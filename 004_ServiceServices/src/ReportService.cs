/*
 * Implements IReportService, which declares no members yet, so the class is empty.
 */
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>Backs IReportService, which has no members yet.</summary>
public sealed class ReportService : IReportService
{
}
