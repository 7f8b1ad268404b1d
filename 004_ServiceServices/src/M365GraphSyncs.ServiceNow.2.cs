namespace Service.Services;

public abstract partial class ServiceNowTableSync
{
    /// <summary>Rows asked for per Table API page.</summary>
    protected const int PageSize = 100;
}
