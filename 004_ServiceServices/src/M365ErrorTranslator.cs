/*
 * Turns the exception of a failed call into a message an operator can act on: a refused token
 * (401), a missing permission (403), throttling (429), any other HTTP status and a timeout each get
 * a sentence, and any other exception keeps its own message.
 */
using System.Net;

namespace Service.Services;

/// <summary>Puts a failed call's reason in words an operator can act on.</summary>
internal static class M365ErrorTranslator
{
    public static string Translate(Exception ex) => ex switch
    {
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } => "The access token was refused; check the connector's client id and secret.",
        HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => "The app registration lacks the permission this data needs.",
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } => "The service is throttling requests; the next run will try again.",
        HttpRequestException { StatusCode: { } code } => $"The service answered {(int)code} {code}.",
        TaskCanceledException => "The request timed out.",
        _ => ex.Message
    };
}
