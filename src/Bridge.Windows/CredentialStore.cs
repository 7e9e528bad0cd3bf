/*
 * Stores one secret string per account in the Windows Credential Manager as a generic credential
 * whose target is the service name, a slash and the account. Read copies the credential's blob out
 * of native memory and decodes it as UTF-8. Write encodes the value into a temporary native buffer
 * and saves it with local-machine persistence. Add and Update call Read first, so Add never
 * overwrites an existing entry and Update never creates one; Delete reports a not-found error as
 * Missing.
 */
using System.Runtime.InteropServices;
using System.Text;
using Bridge.Core;

namespace Bridge.Windows;

internal sealed class CredentialStore : ICredentialItems
{
    private const int Generic = 1, LocalMachine = 2, NotFound = 1168;
    private const string Service = "PlaylistTools Bridge";

    public string? Read(string account)
    {
        // Any CredRead failure, not only a missing entry, yields null, and no native memory is
        // freed on that path.
        if (!CredRead(Service + "/" + account, Generic, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            var bytes = new byte[credential.CredentialBlobSize];
            // An empty blob skips the copy, so an empty stored value reads back as an empty string
            // rather than failing.
            if (bytes.Length > 0) Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { CredFree(pointer); }
    }

    public CredentialResult Add(string account, string value) => Read(account) is not null ? CredentialResult.Exists : Write(account, value);
    public CredentialResult Update(string account, string value) => Read(account) is not null ? Write(account, value) : CredentialResult.Missing;
    public CredentialResult Delete(string account)
    {
        if (!CredDelete(Service + "/" + account, Generic, 0)) return Marshal.GetLastWin32Error() == NotFound ? CredentialResult.Missing : CredentialResult.Failed;
        return CredentialResult.Saved;
    }

    private static CredentialResult Write(string account, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // At least one byte is allocated so an empty value still gets a usable buffer, while the
        // blob size passed on stays zero.
        var buffer = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        try
        {
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            var credential = new Credential
            {
                Type = Generic,
                TargetName = Service + "/" + account,
                UserName = account,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = buffer,
                Persist = LocalMachine,
            };
            return CredWrite(ref credential, 0) ? CredentialResult.Saved : CredentialResult.Failed;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Field order follows the native CREDENTIAL structure; sequential layout is what lets
    /// CredRead's returned pointer and CredWrite's reference map onto it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags, Type;
        public string? TargetName, Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist, AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias, UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredWrite(ref Credential credential, int flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll")] private static extern void CredFree(IntPtr buffer);
}
