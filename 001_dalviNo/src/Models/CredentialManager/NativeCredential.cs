/*
 * Mirrors the Windows CREDENTIAL structure field by field for P/Invoke, with sequential layout and
 * Unicode strings. Strings, the secret blob and attributes are raw pointers that the caller
 * marshals itself.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace dalviNo.Models.CredentialManager
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NativeCredential
    {
        public uint Flags;
        public CredentialType Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public FILETIME LastWritten;
        /// <summary>
        /// A byte count of the data at CredentialBlob.
        /// </summary>
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public CredentialPersistence Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr Username;
    }
}
