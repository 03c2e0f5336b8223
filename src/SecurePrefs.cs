using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Small <see cref="PlayerPrefs"/> wrapper that protects sensitive string values (such as
/// API keys) at rest.
///
/// Values are encrypted with Windows DPAPI (<c>CryptProtectData</c>) scoped to
/// the current Windows user, then stored as base64 prefixed with <c>dpapi1:</c>.
/// DPAPI binds the ciphertext to this Windows account on this machine, so a copied
/// registry hive no longer reveals the key in plain text.
///
/// Legacy plaintext values (written by older versions) are still readable: any value
/// that does not carry the <c>dpapi1:</c> prefix is returned unchanged and re-saved in
/// encrypted form on first read. Accessing encrypted values requires running as the
/// same Windows user that encrypted them.
/// </summary>
public static class SecurePrefs
{
    /// <summary>Prefix identifying encrypted values in <see cref="PlayerPrefs"/>.</summary>
    private const string Prefix = "dpapi1:";

    // Additional entropy so ciphertext from other applications on the same account
    // cannot be decrypted with this app alone.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InterviewOverlayPro.SecurePrefs");

    // CryptProtectData flags
    private const int CryptProtectUiForbidden = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DataBlob
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob pDataIn,
        string szDataDescr,
        ref DataBlob pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob pDataIn,
        IntPtr ppszDataDescr,
        ref DataBlob pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DataBlob pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>Read a string preference, decrypting DPAPI-protected values transparently.</summary>
    public static string GetString(string key, string defaultValue = "")
    {
        // An empty stored string is treated like a missing key and yields defaultValue.
        string stored = PlayerPrefs.GetString(key, null);
        if (string.IsNullOrEmpty(stored))
        {
            return defaultValue;
        }

        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Legacy plaintext value — migrate in place on first read.
            SetString(key, stored);
            return stored;
        }

        // Decryption failure, such as a value written under another Windows account, returns
        // defaultValue and leaves the stored value untouched.
        return Unprotect(stored.Substring(Prefix.Length)) ?? defaultValue;
    }

    /// <summary>Write a string preference, encrypting the value with DPAPI.</summary>
    public static void SetString(string key, string value)
    {
        // Empty values are deleted instead of encrypted, which matches GetString returning the
        // default for them.
        if (string.IsNullOrEmpty(value))
        {
            PlayerPrefs.DeleteKey(key);
            return;
        }

        string encrypted = Protect(value);
        // Without the prefix, a value stored after failed encryption is read back as legacy
        // plaintext.
        PlayerPrefs.SetString(key, encrypted != null ? Prefix + encrypted : value);
    }

    private static byte[] Transform(byte[] input, bool protect)
    {
        // Both buffers are pinned so their addresses stay valid during the native call; the
        // finally block frees them on every path.
        GCHandle inHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
        GCHandle entHandle = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        DataBlob outBlob = default(DataBlob);
        try
        {
            DataBlob inBlob = new DataBlob { cbData = input.Length, pbData = inHandle.AddrOfPinnedObject() };
            DataBlob entBlob = new DataBlob { cbData = Entropy.Length, pbData = entHandle.AddrOfPinnedObject() };

            // UI-forbidden flag makes DPAPI fail instead of showing a prompt.
            bool ok = protect
                ? CryptProtectData(ref inBlob, null, ref entBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entBlob, IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out outBlob);

            if (!ok)
            {
                throw new InvalidOperationException("DPAPI error " + Marshal.GetLastWin32Error());
            }

            byte[] output = new byte[outBlob.cbData];
            Marshal.Copy(outBlob.pbData, output, 0, outBlob.cbData);
            return output;
        }
        finally
        {
            // The output buffer is allocated by DPAPI and must be released with LocalFree, not by
            // the GC.
            if (outBlob.pbData != IntPtr.Zero)
            {
                LocalFree(outBlob.pbData);
            }
            inHandle.Free();
            entHandle.Free();
        }
    }

    private static string Protect(string plain)
    {
        try
        {
            byte[] cipher = Transform(Encoding.UTF8.GetBytes(plain), protect: true);
            return Convert.ToBase64String(cipher);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("SecurePrefs: encrypt failed, storing unencrypted. " + ex.Message);
        }
        return null;
    }

    private static string Unprotect(string b64)
    {
        try
        {
            byte[] cipher = Convert.FromBase64String(b64);
            byte[] plain = Transform(cipher, protect: false);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception)
        {
            // Encrypted under another Windows account, or corrupted — fall back.
        }
        return null;
    }
}
