/*
 * Defines the document that sums up a whole run: metadata, job records, per-item results,
 * warnings, errors and the exit code. Counts is recomputed from Items on every read, so it
 * reflects item states at the moment of serialization. ComputeExitCode ranks item states so that
 * any unknown item outweighs cancelled ones, and cancelled ones outweigh failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Cmd4Printer.Licensing;

namespace Cmd4Printer.Jobs
{
    /// <summary>The whole-run result document — the end product of every invocation.</summary>
    public sealed class RunResult
    {
        [JsonProperty("schemaVersion")] public int SchemaVersion = 1;
        [JsonProperty("tool")] public string Tool = "cmd4printer";
        /// <summary>
        /// Major.minor.build of the assembly version, e.g. 1.4.2 for version 1.4.2.0.
        /// </summary>
        [JsonProperty("version")] public string Version = typeof(RunResult).Assembly.GetName().Version.ToString(3);
        [JsonProperty("mode")] public string Mode = "submit";
        /// <summary>
        /// Taken when the object is constructed, in local time with its offset.
        /// </summary>
        [JsonProperty("startedAt")] public DateTimeOffset StartedAt = DateTimeOffset.Now;
        [JsonProperty("runId")] public string RunId;
        [JsonProperty("printer")] public string Printer;
        [JsonProperty("durationMs")] public long DurationMs;

        [JsonProperty("jobs")] public List<JobRecord> Jobs = new List<JobRecord>();
        [JsonProperty("items")] public List<ItemResult> Items = new List<ItemResult>();
        [JsonProperty("skippedUnsupported")] public int SkippedUnsupported;

        /// <summary><code>{succeeded:n, failed:n, …}</code>, derived from the per-item states.</summary>
        [JsonProperty("counts")]
        public Dictionary<string, int> Counts => Enum.GetValues(typeof(ItemState))
            .Cast<ItemState>()
            .ToDictionary(s => s.ToString().ToLowerInvariant(), s => Items.Count(i => i.State == s));

        [JsonProperty("warnings")] public List<string> Warnings = new List<string>();
        [JsonProperty("errors")] public List<string> Errors = new List<string>();
        [JsonProperty("fatal", NullValueHandling = NullValueHandling.Ignore)] public string Fatal;
        [JsonProperty("exitCode")] public int ExitCode;

        /// <summary>
        /// Read at construction through LicenseManager.Current, which loads and caches the license
        /// state on first use.
        /// </summary>
        [JsonProperty("license")] public string License = LicenseManager.Current.Summary;
        [JsonProperty("statReport", NullValueHandling = NullValueHandling.Ignore)] public string StatReport;
        [JsonProperty("exportFile", NullValueHandling = NullValueHandling.Ignore)] public string ExportFile;

        /// <summary>
        /// "r" plus a local yyyyMMdd-HHmmss stamp plus the first 8 hex digits of a new GUID; the
        /// random part keeps apart two runs started in the same second.
        /// </summary>
        public static string NewRunId() => "r" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>0 all submitted; 4 any item failed; 5 lost track; 6 cancelled before completion.</summary>
        public int ComputeExitCode()
        {
            // The checks run in order from unknown to cancelled to failed, so a run with both a
            // failed and an unknown item reports Unconfirmed. Items in any other state count
            // toward Ok.
            if (Items.Any(i => i.State == ItemState.Unknown)) return ExitCodes.Unconfirmed;
            if (Items.Any(i => i.State == ItemState.Cancelled)) return ExitCodes.Cancelled;
            if (Items.Any(i => i.State == ItemState.Failed)) return ExitCodes.FilesFailed;
            return ExitCodes.Ok;
        }
    }
}
