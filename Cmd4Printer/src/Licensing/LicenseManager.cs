/*
 * Decides whether the product is licensed. It reads a key file from the user's application data,
 * decodes the key, and checks its signature, expiry, major version and optional machine
 * activation. The result is cached in a static field on the first read of Current; Register and
 * Unregister change the file and then clear the cache, so the next read loads it again. Validate
 * records the first failed check as Problem and stops there, leaving IsLicensed false.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Cmd4Printer.Licensing;

public sealed class LicenseState
{
    public bool IsLicensed;
    public LicenseInfo? Info;
    public string? Key;
    public string? Problem;      // why not licensed
    /// <summary>
    /// Shows only the last four characters of the key with dashes removed, e.g. "C4P-ABCDE-FGHJK"
    /// shows ****GHJK; a missing expiry shows "perpetual".
    /// </summary>
    public string Summary => IsLicensed ? $"{Info!.Edition}; {Info.Licensee}; {Info.ExpiryDate?.ToString("yyyy-MM-dd") ?? "perpetual"}; ****{Key!.Replace("-", "").Substring(Math.Max(0, Key.Replace("-", "").Length - 4))}" : "trial";
}

/// <summary>Loads %APPDATA%\Cmd4Printer\license.key (line1 = key, line2 = activation code) and
/// degrades safely: invalid key → trial, never fatal.</summary>
public static class LicenseManager
{
    // base64 of the 72-byte P-256 public blob (BCRYPT_ECCPUBLIC_BLOB: "ECS1" + size + X + Y).
    public const string PublicKeyBlob = "RUNTMSAAAABtPMBr3ywrbf6ksd1z1VKnnJ4Ve2yk8uczTbdx+DTOPbXj9n5P87OCpKtHYdnMNvQId6MeMGxKtx92vuocoi1x";

    /// <summary>
    /// Treats an assembly major version below 1, such as 0, as 1.
    /// </summary>
    public static int ProductMajorVersion => typeof(LicenseManager).Assembly.GetName().Version.Major >= 1
        ? typeof(LicenseManager).Assembly.GetName().Version.Major : 1;

    public static string LicensePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cmd4Printer", "license.key");

    /// <summary>
    /// Cached state; null means it has not been loaded yet.
    /// </summary>
    static LicenseState? _current;
    public static LicenseState Current => _current ?? (_current = Load());
    public static void Reload() { _current = null; }

    public static bool TrialPageSuppressed => false;

    static LicenseState Load()
    {
        try
        {
            if (!File.Exists(LicensePath)) return new LicenseState();
            // Blank lines are dropped, so the first non-empty line is the key and the next one, if
            // any, is the activation code.
            var lines = File.ReadAllLines(LicensePath).Where(l => l.Trim().Length > 0).ToArray();
            return Validate(lines[0], lines.Length > 1 ? lines[1] : null);
        }
        catch (Exception ex)
        {
            // Any load error, including an exception Validate lets through, yields an unlicensed
            // state with the exception message as Problem.
            return new LicenseState { Problem = ex.Message };   // surfaces the underlying error (UnauthorizedAccess, IO, …)
        }
    }

    public static LicenseState Validate(string key, string? activation = null, byte[]? publicBlob = null)
    {
        var st = new LicenseState { Key = key };
        try
        {
            var (info, payload, sig) = LicenseCodec.Decode(key);
            st.Info = info;
            // A caller may pass its own public blob; otherwise the embedded one is used.
            var blob = publicBlob ?? Convert.FromBase64String(PublicKeyBlob);
            if (!LicenseCodec.Verify(payload, sig, blob))
            { st.Problem = Messages.Get("lic.invalid"); return st; }
            // Expiry is inclusive: a key that expires today still validates until the date has
            // passed.
            if (info.ExpiryDate is { } exp && exp.Date < DateTime.Today)
            { st.Problem = Messages.Format("lic.expired", exp.ToString("yyyy-MM-dd")); return st; }
            // A key for an older major version is rejected; a key for the same or a newer major
            // version passes.
            if (info.MajorVersion < ProductMajorVersion)
            { st.Problem = Messages.Format("lic.version", info.MajorVersion, ProductMajorVersion); return st; }
            // Activation is optional: without it, a correctly signed key is licensed on any
            // machine. With it, the code must be a valid signature over Serial + "|" +
            // RequestCode() for this user and machine.
            if (!string.IsNullOrEmpty(activation))
            {
                var ac = LicenseCodec.FromBase32(activation);
                if (!LicenseCodec.Verify(Encoding.UTF8.GetBytes(info.Serial + "|" + RequestCode()), ac, blob))
                { st.Problem = Messages.Get("lic.activation_mismatch"); return st; }
            }
            st.IsLicensed = true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            // Other exception types propagate to the caller; when called from Load, they end up as
            // Problem.
            st.Problem = Messages.Get("lic.invalid");
        }
        return st;
    }

    /// <summary>16 chars derived from Windows SID + MachineGuid — stable, no WMI/activation
    /// server.</summary>
    public static string RequestCode()
    {
        // Falls back to the user name when no SID is available.
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        var mg = "";
        try
        {
            // Opens the 64-bit registry view explicitly. Any failure leaves mg empty, and the code
            // is then derived from the SID alone.
            using var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                      .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            mg = rk?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception) { }
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sid + "|" + mg));
        // 10 bytes are 80 bits, which make exactly 16 Base32 characters with no padded symbol.
        return LicenseCodec.ToBase32(hash.Take(10).ToArray());
    }

    public static LicenseState Register(string key, string activation)
    {
        // The file is written only after the key and activation validate, so a rejected key never
        // replaces a stored one.
        var st = Validate(key, activation);
        if (!st.IsLicensed) return st;
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
        // Writes UTF-8 without a BOM: the trimmed key, then the activation code, each on its own
        // line, the layout Load reads back.
        File.WriteAllText(LicensePath, key.Trim() + Environment.NewLine + activation + Environment.NewLine, new UTF8Encoding(false));
        Reload();
        return st;
    }

    public static void Unregister()
    {
        if (File.Exists(LicensePath)) File.Delete(LicensePath);
        Reload();
    }
}
