/*
 * Converts between bytes and the unpadded, URL-safe Base64 text used inside activation codes.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace SELVOBEX.POS.Licensing.Security;

internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // Restores padding from the length: a 22-character input gets "==" and a 23-character
        // input gets "=".
        s += (s.Length % 4) switch { 2 => "==", 3 => "=", _ => string.Empty };
        return Convert.FromBase64String(s);
    }
}
