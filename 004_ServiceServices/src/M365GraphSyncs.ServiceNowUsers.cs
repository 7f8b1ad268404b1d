/*
 * Stages ServiceNow sys_user rows under serviceNowUsers, using the shared paging in
 * ServiceNowTableSync.
 */
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>sys_user — the ServiceNow people directory, by display values.</summary>
public sealed class ServiceNowUsersSync(
    IM365GraphClient graph,
    IM365StagingRepository repo) : ServiceNowTableSync(graph, repo)
{
    public override string Endpoint => "serviceNowUsers";

    /// <summary>
    /// department.name, location.name and manager.name are read through reference fields, so each
    /// row carries names rather than sys_id links.
    /// </summary>
    protected override string PathAndQuery =>
        "api/now/table/sys_user?sysparm_display_value=true" +
        "&sysparm_fields=sys_id,user_name,name,first_name,last_name,email,active,locked_out,department.name,location.name,manager.name,last_login_time";
}
