/*
 * Stages ServiceNow cmdb_sam_sw_install rows under serviceNowSoftwareInstalls, using the shared
 * paging in ServiceNowTableSync.
 */
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>
/// cmdb_sam_sw_install — software recognised on CIs, with the normalised
/// product and publisher names (norm_product, norm_publisher).
/// </summary>
public sealed class ServiceNowSoftwareInstallsSync(
    IM365GraphClient graph,
    IM365StagingRepository repo) : ServiceNowTableSync(graph, repo)
{
    public override string Endpoint => "serviceNowSoftwareInstalls";

    /// <summary>
    /// installed_on.name and installed_on.sys_class_name give the CI each install sits on and that
    /// CI's class. Only the listed fields come back, so any column needed downstream must be added
    /// here.
    /// </summary>
    protected override string PathAndQuery =>
        "api/now/table/cmdb_sam_sw_install?sysparm_display_value=true" +
        "&sysparm_fields=sys_id,display_name,installed_on.name,installed_on.sys_class_name,version,publisher,install_date,norm_product,norm_publisher";
}
