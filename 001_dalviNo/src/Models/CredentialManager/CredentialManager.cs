using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace dalviNo.Models.CredentialManager
{
    /// <summary>
    /// Reads, writes and deletes generic credentials in the Windows credential store (advapi32).
    /// The secret is stored as UTF-16 bytes, as the store does for its own passwords.
    /// </summary>
    public static class CredentialManager
    {
        private const int ERROR_NOT_FOUND = 1168;

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, CredentialType type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite([In] ref NativeCredential userCredential, [In] uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, CredentialType type, int flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree([In] IntPtr cred);

        /// <summary>
        /// Returns null when no credential with that target exists.
        /// </summary>
        public static Credential ReadCredential(string target)
        {
            if (!CredRead(target, CredentialType.Generic, 0, out IntPtr credentialPtr))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == ERROR_NOT_FOUND)
                {
                    return null;
                }
                throw new Win32Exception(error);
            }

            try
            {
                NativeCredential native = Marshal.PtrToStructure<NativeCredential>(credentialPtr);
                return new Credential
                {
                    Password = native.CredentialBlobSize > 0 ? Marshal.PtrToStringUni(native.CredentialBlob, (int)native.CredentialBlobSize / 2) : string.Empty
                };
            }
            finally
            {
                CredFree(credentialPtr);
            }
        }

        public static void WriteCredential(string target, string user, string secret, CredentialPersistence persistence)
        {
            WriteCredential(target, user, secret, null, persistence);
        }

        public static void WriteCredential(string target, string user, string secret, string comment, CredentialPersistence persistence)
        {
            byte[] blob = Encoding.Unicode.GetBytes(secret ?? string.Empty);
            NativeCredential native = new NativeCredential
            {
                Type = CredentialType.Generic,
                TargetName = Marshal.StringToCoTaskMemUni(target),
                Comment = comment != null ? Marshal.StringToCoTaskMemUni(comment) : IntPtr.Zero,
                Username = Marshal.StringToCoTaskMemUni(user ?? string.Empty),
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = Marshal.AllocCoTaskMem(Math.Max(blob.Length, 1)),
                Persist = persistence
            };

            try
            {
                Marshal.Copy(blob, 0, native.CredentialBlob, blob.Length);
                if (!CredWrite(ref native, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(native.TargetName);
                Marshal.FreeCoTaskMem(native.Comment);
                Marshal.FreeCoTaskMem(native.Username);
                Marshal.FreeCoTaskMem(native.CredentialBlob);
            }
        }

        public static void DeleteCredential(string target)
        {
            if (!CredDelete(target, CredentialType.Generic, 0))
            {
                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_NOT_FOUND)
                {
                    throw new Win32Exception(error);
                }
            }
        }
    }
}
