/*
 * Keeps the pin resolved for the current request in the request's Items under the key ResolvedPin.
 * GeneratePinIfMissing stores it there; reading it gives 0 when no pin was stored.
 */
using Microsoft.AspNetCore.Http;

namespace API.Authorization;

/// <summary>The pin that [GeneratePinIfMissing] resolved for this request; 0 when none.</summary>
public static class PinAccessor
{
    private const string Key = "ResolvedPin";

    public static int GetResolvedPin(HttpContext context) =>
        context.Items.TryGetValue(Key, out var pin) && pin is int value ? value : 0;

    public static void SetResolvedPin(HttpContext context, int pin) => context.Items[Key] = pin;
}
