/*
 * Builds the message shown after a connector run from its outcome: a line on what was collected,
 * then any endpoint failures or notes, then one closing verdict. Compose gathers problems from the
 * endpoint results first and returns early when no endpoint succeeded. Otherwise it picks the
 * verdict by checking, in order, the processing switch, whether anything was loaded, whether the
 * pipeline completed, and whether Intune installs were lost for want of devices. Intune sources
 * are described by devices and installed applications, and other sources by total rows. The result
 * also carries the problem list and whether the data counts as loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Application.Dtos;

namespace GALLANIX.Core.Web.Connectors;

/// <summary>
/// Turns what a connector run actually did into the words a person on the connectors page
/// reads. Separated from the page itself so the sentence for each situation can be checked
/// without running a browser.
/// </summary>
public static class ConnectorRunMessage
{
    /// <summary>
    /// Readable names for the reports a connector collects.
    /// </summary>
    private static readonly Dictionary<string, string> ReportNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["intuneManagedDevices"] = "The device list",
            ["intuneDeviceDetail"] = "The detail of each device",
            ["intuneAppDevices"] = "The applications on each device",
            ["intuneMobileApps"] = "The apps Intune deploys",
            ["entraDevices"] = "The Entra device list",
            ["users"] = "The user list",
            ["subscribedSkus"] = "The licences you own",
            ["licenseDetails"] = "The licences each person holds",
            ["activeUserDetail"] = "The Microsoft 365 activity report",
            ["appUserDetail"] = "The Microsoft 365 app usage report"
        };

    /// <summary>
    /// label names the source inside the sentences; isSingleUser only removes the pointer to the
    /// connector status page from two of the verdicts.
    /// </summary>
    public static Result Compose(string label, ConnectorRunOutcomeDto outcome, bool isSingleUser)
    {
        string summary;

        // A null Source counts as not Intune; the match is a case-insensitive prefix, so "intune"
        // or "IntuneDevices" both qualify.
        var intune = outcome.Source?.StartsWith("intune", StringComparison.OrdinalIgnoreCase) ?? false;

        // The pointer starts with a space because it is appended straight after a sentence;
        // single-user runs get an empty string instead.
        var statusPagePointer = isSingleUser
            ? ""
            : " Details are on System > Automation > Connector Status.";

        // What could not be read is reported the same way whether the run worked or not.
        var problems = outcome.Endpoints
            .Where(e => !e.Success)
            .Select(e => $"{Name(e.Endpoint)} could not be read: {Reason(e.Error)}")
            .Concat(outcome.Endpoints
                .Where(e => e.Success && !string.IsNullOrWhiteSpace(e.Note))
                .Select(e => e.Note!))
            .ToList();

        // For example, with label "Intune" and only the "users" endpoint failing with "Forbidden",
        // the text is "Signed in, but nothing could be collected from Intune. The user list could
        // not be read: Forbidden." TrimEnd drops the trailing space when there are no problems.
        if (outcome.SucceededCount == 0)
        {
            // Nothing came back at all. The reasons collected above are shown instead of
            // being swallowed into a generic message.
            return new Result(
                ($"Signed in, but nothing could be collected from {label}. " + string.Join(" ", problems)).TrimEnd(),
                problems,
                Loaded: false);
        }

        // Outside Intune, RowsLanded 1 gives "Collected 1 record from X." and 1200 gives
        // "Collected 1,200 records from X." under a culture that groups with commas.
        var collected = intune
            ? CollectedFromIntune(outcome)
            : $"Collected {Count(outcome.RowsLanded, "record")} from {label}.";

        // Loaded stays false unless a branch sets it; only the unfinished pipeline case and the
        // full success case do.
        var loaded = false;

        if (!outcome.ProcessingEnabled)
        {
            // Configuration, not data. Say it plainly.
            summary = "Processing is turned off on this server (M365Connector:ProcessReports), so exposures and recommendations were NOT refreshed.";
            // Each verdict is also added to problems, so Result.Problems contains it; the text
            // below filters it back out so it is said only once, at the end.
            problems.Add(summary);
        }
        else if (outcome.PipeStatus == null || (intune && outcome.SectionsLoaded == 0))
        {
            // For Intune, zero sections loaded is treated the same as no pipeline status at all,
            // even if a status was recorded.
            summary = "Nothing was loaded, so your figures have not changed." + statusPagePointer;
            problems.Add(summary);
        }
        else if (outcome.PipeStatus != "completed")
        {
            // Any status other than exactly "completed" (case-sensitive) lands here; loaded is
            // true because part of the run did get through.
            summary = "Some of the processing that follows did not finish, so some figures may not have changed." + statusPagePointer;
            problems.Add(summary);
            loaded = true;
        }
        else if (InstallsWithoutDevices(outcome))
        {
            // The applications came back but could not be kept, which is worth saying,
            // because a run that looks complete is not.
            summary = "None of the applications were kept, because PrideTor does not have these devices yet. Add your Intune devices first, then collect the applications again.";
            // This is only reached when the pipeline completed, so a run with a good status can
            // still end as not loaded.
            problems.Add(summary);
        }
        else
        {
            loaded = true;
            // "Up to date" is claimed only when no endpoint failed and none left a note; otherwise
            // the wording is more guarded.
            summary = problems.Count == 0
                ? "Exposures and recommendations are up to date."
                : "What was collected has been loaded.";
        }

        // The closing line is said once, at the end.
        var lines = new[] { collected }.Concat(problems.Where(p => p != summary)).Append(summary);

        // The lines run collected, then problems, then summary; the filter compares by value, so
        // an endpoint note worded exactly like the summary is dropped from the middle as well.
        return new Result(string.Join(" ", lines), problems, loaded);
    }

    /// <summary>
    /// Names what actually came back, rather than reading these back as "records".
    /// </summary>
    private static string CollectedFromIntune(ConnectorRunOutcomeDto outcome)
    {
        // Gives the rows of the first successful entry for that endpoint, or null when no entry
        // for it succeeded.
        int? Rows(string endpoint) => outcome.Endpoints
            .FirstOrDefault(e => e.Success && e.Endpoint.Equals(endpoint, StringComparison.OrdinalIgnoreCase))?.Rows;

        var parts = new List<string>();

        // Devices are counted only when a device-detail entry exists at all, whether it succeeded
        // or not; detail rows are preferred, and if detail failed while the managed list returned
        // 50, the count is "50 devices".
        if (outcome.Endpoints.Any(e => e.Endpoint.Equals("intuneDeviceDetail", StringComparison.OrdinalIgnoreCase)))
        {
            var devices = Rows("intuneDeviceDetail") ?? Rows("intuneManagedDevices");

            if (devices != null)
                parts.Add(Count(devices.Value, "device"));
        }

        var installs = Rows("intuneAppDevices");

        if (installs != null)
            parts.Add(Count(installs.Value, "installed application"));

        // For example, 50 devices and 1 install give "Collected 50 devices and 1 installed
        // application from Intune."
        return parts.Count == 0
            ? "Collected part of what Intune holds."
            : "Collected " + string.Join(" and ", parts) + " from Intune.";
    }

    /// <summary>
    /// Intune returned installed applications, yet none are held. Each installed application
    /// is kept against a device that is already known, so with no devices loaded there is
    /// nothing for them to attach to.
    /// </summary>
    private static bool InstallsWithoutDevices(ConnectorRunOutcomeDto outcome)
        => outcome.IntuneInstallsHeld == 0
           && outcome.Endpoints.Any(e => e.Success && e.Rows > 0
               && e.Endpoint.Equals("intuneAppDevices", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The noun is pluralised by adding "s" for every count but 1, so 0 gives "0 devices".
    /// </summary>
    private static string Count(int n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// An endpoint with no readable name is shown by its raw key.
    /// </summary>
    private static string Name(string endpoint)
        => ReportNames.TryGetValue(endpoint, out var name) ? name : endpoint;

    /// <summary>
    /// Microsoft's reason for refusing a request can run to a few hundred characters.
    /// Cut it off when it would run on too far.
    /// </summary>
    private static string Reason(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
            return "no reason was given.";

        var text = error.Trim();

        // The text is cut to 300 characters, trailing whitespace is removed and "..." is added, so
        // the result can reach 303 characters and already ends in a period.
        if (text.Length > 300)
            text = text[..300].TrimEnd() + "...";

        // Some Microsoft messages already end in their own punctuation.
        return text.EndsWith('.') || text.EndsWith(']') ? text : text + ".";
    }

    /// <summary>What happened in a run, in words rather than counts.</summary>
    public sealed record Result(string Text, IReadOnlyList<string> Problems, bool Loaded);
}
