using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Sylavo.Core.Storage;

/// <summary>
/// Windows Credential Manager: generic credentials with target "service/account", user name =
/// account, the value as the credential blob. Off Windows every call throws, and
/// <see cref="SecretStoreWithFallback"/> falls back to its file.
/// </summary>
public sealed class CredentialStore : ISecretStore
{
    /// <summary>
    /// Win32 code set when no credential has the target; Read turns it into null and Delete into
    /// false, while every other code throws.
    /// </summary>
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Field order and types follow the native CREDENTIALW struct; Unicode makes the strings
    /// marshal as wide strings to match the W entry points.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    /// <summary>
    /// Frees the buffer CredRead handed back; it returns nothing, so no last error is captured.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern void CredFree(IntPtr buffer);

    private static string Target(string service, string account) => $"{service}/{account}";

    public byte[]? Read(string service, string account)
    {
        if (!CredRead(Target(service, account), CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // Only "not found" counts as absent; access or other failures surface as
            // Win32Exception.
            return error == ErrorNotFound ? null : throw new Win32Exception(error);
        }
        try
        {
            // The blob is copied into a managed array before the finally frees the native buffer,
            // since the pointer is only valid until CredFree.
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var value = new byte[credential.CredentialBlobSize];
            // A zero-size blob gives an empty array, not null, so Exists stays true for a stored
            // empty secret.
            if (value.Length > 0) Marshal.Copy(credential.CredentialBlob, value, 0, value.Length);
            return value;
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public void Write(string service, string account, byte[] value)
    {
        // At least one byte is allocated so an empty value still has a valid pointer; the size
        // passed to CredWrite stays 0.
        var blob = Marshal.AllocHGlobal(Math.Max(value.Length, 1));
        try
        {
            Marshal.Copy(value, 0, blob, value.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = Target(service, account),
                UserName = account,
                CredentialBlobSize = (uint)value.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
            };
            // Persist 2 keeps the credential across logon sessions on this machine; the blob
            // buffer is freed in the finally whether or not the write succeeds.
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    public bool Delete(string service, string account)
    {
        if (CredDelete(Target(service, account), CredTypeGeneric, 0)) return true;
        var error = Marshal.GetLastWin32Error();
        return error == ErrorNotFound ? false : throw new Win32Exception(error);
    }

    /// <summary>
    /// Reads the whole blob to answer, so on Windows it throws on the same errors Read does.
    /// </summary>
    public bool Exists(string service, string account) => Read(service, account) is not null;
}
