/*
 * Holds the rest of the ServiceNowTableSync class, whose other part is in
 * M365GraphSyncs.ServiceNow.cs: the number of rows asked for per Table API page.
 */
namespace Service.Services;

public abstract partial class ServiceNowTableSync
{
    /// <summary>Rows asked for per Table API page.</summary>
    protected const int PageSize = 100;
}
