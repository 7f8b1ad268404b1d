/*
 * The report service that ReportController receives. It declares no members yet.
 */
namespace Application.ServiceInterfaces;

/// <summary>The report service that ReportController receives; the controller calls no member yet.</summary>
public interface IReportService
{
}
