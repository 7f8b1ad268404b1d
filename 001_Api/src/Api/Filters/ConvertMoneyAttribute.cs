/*
 * An action filter that, before the result is written, converts the money columns of a dashboard
 * item-data answer to the display currency. Each value in those columns that is neither null nor
 * text is multiplied by the current currency's rate and rounded to two places, and the answer is
 * marked with the currency code. Any other result passes through unchanged.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Api.Filters;

/// <summary>
/// Converts the money columns of an item-data answer to the display currency, multiplying each
/// numeric value by the currency's rate.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ConvertMoneyAttribute : ActionFilterAttribute
{
    public override async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        if (context.Result is ObjectResult { Value: DashboardItemDataResponse data } && data.MoneyColumns.Count > 0)
        {
            var currency = await context.HttpContext.RequestServices.GetRequiredService<ICurrencyService>()
                .GetCurrentAsync(context.HttpContext.RequestAborted);
            foreach (var row in data.Rows)
                foreach (var column in data.MoneyColumns)
                    if (row.TryGetValue(column, out var v) && v is not null and not string)
                        row[column] = Math.Round(Convert.ToDecimal(v) * currency.Rate, 2);
            data.Currency = currency.Code;
        }
        await next();
    }
}
