/*
 * Stages ServiceNow alm_hardware rows under serviceNowAssets, using the shared paging in
 * ServiceNowTableSync.
 */
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>
/// alm_hardware — IT assets, one row each, with the assignee (user),
/// location/stockroom columns, and organisational dimensions:
/// department.name and company.name.
/// </summary>
public sealed class ServiceNowAssetsSync(
    IM365GraphClient graph,
    IM365StagingRepository repo) : ServiceNowTableSync(graph, repo)
{
    public override string Endpoint => "serviceNowAssets";

    /// <summary>
    /// The assignee is requested through several assigned_to fields, and location, stockroom,
    /// department and company are read as names through their references. Any field left out of
    /// this list is absent from the staged rows.
    /// </summary>
    protected override string PathAndQuery =>
        "api/now/table/alm_hardware?sysparm_display_value=true" +
        "&sysparm_fields=sys_id,asset_tag,install_status,warranty_expiration,assigned_to.name,assigned_to.last_login_time,assigned_to.sys_id,model.name,model.manufacturer.name,serial_number,location.name,location.city,location.country,stockroom.name,model_category.name,department.name,company.name";
}
