/*
 * Holds the license fields that are serialized and signed as the key payload; ExpiryDate reads
 * Expires only in exact yyyyMMdd form.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Cmd4Printer.Licensing;

/// <summary>The signed payload. Single-letter keys shorten the key string.</summary>
public sealed class LicenseInfo
{
    [JsonProperty("n")] public string Licensee = "";
    [JsonProperty("e")] public string Edition = "personal";
    [JsonProperty("u")] public int Users = 1;
    [JsonProperty("i")] public string Issued = "";
    [JsonProperty("x")] public string Expires = "";                  // yyyyMMdd; "" = perpetual
    [JsonProperty("s")] public string Serial = "";
    [JsonProperty("v")] public int MajorVersion = 1;

    /// <summary>
    /// Null for "" and for any string not in exact yyyyMMdd form, so Validate treats a malformed
    /// expiry like a perpetual license.
    /// </summary>
    public DateTime? ExpiryDate => DateTime.TryParseExact(Expires, "yyyyMMdd", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out var d) ? d : (DateTime?)null;
}
