/*
 * Stages ServiceNow alm_license rows under serviceNowLicenses, using the shared paging in
 * ServiceNowTableSync.
 */
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>
/// alm_license — subscription/count licenses: each row holds a quantity,
/// cost, and install/purchase/expiry dates.
/// </summary>
public sealed class ServiceNowLicensesSync(
    IM365GraphClient graph,
    IM365StagingRepository repo) : ServiceNowTableSync(graph, repo)
{
    public override string Endpoint => "serviceNowLicenses";

    /// <summary>
    /// Dotted fields such as model.manufacturer.name walk reference fields. With
    /// sysparm_display_value=true they come back as display text rather than sys_id values.
    /// </summary>
    protected override string PathAndQuery =>
        "api/now/table/alm_license?sysparm_display_value=true" +
        "&sysparm_fields=sys_id,display_name,asset_tag,serial_number,model.name,model.manufacturer.name,quantity,cost,install_status,purchase_date,expiration_date,assigned_to.name";
}
