/*
 * Turns license data into a grouped Base32 key string and back, and checks ECDSA signatures.
 * Encode serializes LicenseInfo to JSON, has the caller sign those exact bytes, then packs the
 * length, payload and signature before Base32 encoding. Decode reverses these steps and returns
 * the raw payload bytes, so Verify checks exactly the bytes that were signed rather than a
 * re-serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Cmd4Printer.Licensing;

/// <summary>key = [u16 payloadLen][JSON payload][64B raw P-256 signature], Base32 (no
/// padding), grouped "C4P-" + 5-char groups. payload is minified UTF-8 JSON.</summary>
public static class LicenseCodec
{
    /// <summary>
    /// 32 symbols, so each character carries 5 bits.
    /// </summary>
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // no I O 0 1

    public static string ToBase32(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // New bits enter at the low end of buffer and are taken 5 at a time from the top; at
            // most 12 bits are pending, and & 31 masks off the stale higher bits.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        // The 1–4 leftover bits are left-aligned and zero-padded into one last symbol; e.g. 3
        // bytes (24 bits) give 4 full symbols plus one symbol for the remaining 4 bits.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] FromBase32(string s)
    {
        var result = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in s.ToUpperInvariant())
        {
            var c = ch == '1' ? 'I' : ch == '0' ? 'O' : ch;
            int v = Alphabet.IndexOf(c);
            // Dashes and whitespace from the grouped form are ignored; any other character outside
            // the alphabet throws.
            if (v < 0) { if (c == '-' || char.IsWhiteSpace(c)) continue; throw new FormatException($"invalid character {ch}"); }
            buffer = (buffer << 5) | v;
            bits += 5;
            // A byte is emitted once 8 bits are pending; fewer than 8 trailing bits are the
            // encoder's zero padding and are dropped.
            if (bits >= 8) { result.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Splits the string into 5-character groups, the last possibly shorter; (len + 4) / 5 rounds
    /// up, so 12 characters give groups of 5, 5 and 2.
    /// </summary>
    static string Group(string s) =>
        "C4P-" + string.Join("-", Enumerable.Range(0, (s.Length + 4) / 5)
                                            .Select(i => s.Substring(i * 5, Math.Min(5, s.Length - i * 5))));

    /// <summary>Encode info with a signer (tool-side). sign(payload) → 64-byte raw sig.</summary>
    public static string Encode(LicenseInfo info, Func<byte[], byte[]> sign)
    {
        var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info));
        var sig = sign(payload);
        var blob = new byte[2 + payload.Length + sig.Length];
        // Big-endian 16-bit length, so the field holds payload sizes up to 65535 bytes.
        blob[0] = (byte)(payload.Length >> 8);
        blob[1] = (byte)payload.Length;
        Buffer.BlockCopy(payload, 0, blob, 2, payload.Length);
        Buffer.BlockCopy(sig, 0, blob, 2 + payload.Length, sig.Length);
        return Group(ToBase32(blob));
    }

    /// <summary>Splits a key into (payload object, raw payload bytes, signature). Throws
    /// FormatException on malformed input.</summary>
    public static (LicenseInfo info, byte[] payload, byte[] signature) Decode(string key)
    {
        key = key.Trim();
        // The prefix is optional and matched case-insensitively; FromBase32 upper-cases the rest.
        if (key.StartsWith("C4P-", StringComparison.OrdinalIgnoreCase)) key = key.Substring(4);
        var blob = FromBase32(key);
        // Decode does not check the signature length; whatever follows the payload is returned as
        // the signature, even if empty.
        if (blob.Length < 3) throw new FormatException("too short");
        int len = (blob[0] << 8) | blob[1];
        if (len <= 0 || 2 + len > blob.Length) throw new FormatException("length");
        var payload = blob.Skip(2).Take(len).ToArray();
        var sig = blob.Skip(2 + len).ToArray();
        // Malformed JSON makes this throw a JSON exception, which Validate catches.
        var info = JsonConvert.DeserializeObject<LicenseInfo>(Encoding.UTF8.GetString(payload));
        return (info, payload, sig);
    }

    public static bool Verify(byte[] data, byte[] sig, byte[] publicBlob)
    {
        try
        {
            // If importing the key or verifying throws a CryptographicException, the method
            // returns false instead of passing the exception on.
            using var key = CngKey.Import(publicBlob, CngKeyBlobFormat.EccPublicBlob);
            // Hashes data with SHA-256 and checks the signature against the key.
            using var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 };
            return ecdsa.VerifyData(data, sig);
        }
        catch (CryptographicException) { return false; }
    }
}
