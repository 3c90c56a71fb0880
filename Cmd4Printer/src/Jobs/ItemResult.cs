/*
 * Holds the JSON records a run produces: one ItemResult for each input item, and one JobRecord for
 * each submitted print job, listing the item numbers that job covers. Optional fields marked to
 * ignore nulls are left out of the output until they are set, so an error object, for example,
 * appears only on items that have one. Fail sets the failed state and the error object together,
 * so the two stay in step.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Cmd4Printer.Jobs;

public sealed class ItemError
{
    [JsonProperty("code")] public string Code;
    [JsonProperty("message")] public string Message;
}

/// <summary>Per-item result.</summary>
public sealed class ItemResult
{
    [JsonProperty("index")] public int Index;
    [JsonProperty("source")] public string Source;
    [JsonProperty("origin")] public string Origin;
    [JsonProperty("format", NullValueHandling = NullValueHandling.Ignore)] public string? Format;
    [JsonProperty("engine", NullValueHandling = NullValueHandling.Ignore)] public string? Engine;
    [JsonProperty("pages")] public int Pages;
    [JsonProperty("sheets")] public int Sheets;
    [JsonProperty("state")] public ItemState State;
    [JsonProperty("jobId", NullValueHandling = NullValueHandling.Ignore)] public int? JobId;
    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)] public ItemError? Error;
    [JsonProperty("postproc", NullValueHandling = NullValueHandling.Ignore)] public string? PostProc;
    [JsonProperty("postprocError", NullValueHandling = NullValueHandling.Ignore)] public string? PostProcError;
    [JsonProperty("printer", NullValueHandling = NullValueHandling.Ignore)] public string? Printer;
    [JsonProperty("colorPages", NullValueHandling = NullValueHandling.Ignore)] public int? ColorPages;
    [JsonProperty("grayPages", NullValueHandling = NullValueHandling.Ignore)] public int? GrayPages;

    /// <summary>
    /// Replaces any earlier error. The message is the text Messages.Fail returns for code, with
    /// detail added in parentheses only when detail is non-empty; e.g. detail "missing" appends "
    /// (missing)", while a null or empty detail appends nothing.
    /// </summary>
    public void Fail(string code, string? detail = null)
    {
        State = ItemState.Failed;
        Error = new ItemError { Code = code, Message = Messages.Fail(code) + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")") };
    }
}

/// <summary>Persisted print job record.</summary>
public sealed class JobRecord
{
    [JsonProperty("jobId")] public int JobId;
    [JsonProperty("name")] public string Name;
    [JsonProperty("sheets")] public int Sheets;
    [JsonProperty("outputFile", NullValueHandling = NullValueHandling.Ignore)] public string? OutputFile;
    [JsonProperty("printer", NullValueHandling = NullValueHandling.Ignore)] public string? Printer;
    /// <summary>
    /// Item numbers in this job. The list is initialized so it serializes as [] rather than null
    /// when no items are added.
    /// </summary>
    [JsonProperty("items")] public List<int> Items = new List<int>();
}
