/*
 * Declares P/Invoke signatures for reading and writing generic credentials in the Windows
 * Credential Manager, with the structure and enum values these calls take. CredRead returns,
 * through credentialPtr, an unmanaged pointer to a CREDENTIAL, which is read with
 * Marshal.PtrToStructure.
 */
using System;
using System.Runtime.InteropServices;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.NativeMethods
{
    /// <summary>
    /// Credential Manager functions of advapi32.dll.
    /// </summary>
    internal static class NativeMethods
    {
        internal enum CRED_TYPE : int
        {
            GENERIC = 1
        }

        internal enum PERSISTANCE_MODE : int
        {
            /// <summary>
            /// The value 2 is CRED_PERSIST_LOCAL_MACHINE: the credential outlives the logon session
            /// on this machine.
            /// </summary>
            LOCAL_MACHINE = 2
        }

        /// <summary>
        /// The Win32 CREDENTIALW structure, field for field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CREDENTIAL
        {
            public int flags;
            public CRED_TYPE type;
            public string targetName;
            public string comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME lastWritten;
            /// <summary>
            /// This is the size of the secret at credentialBlob in bytes, so a UTF-16 secret of 5
            /// characters takes 10.
            /// </summary>
            public int credentialBlobSize;
            public IntPtr credentialBlob;
            public PERSISTANCE_MODE persist;
            public int attributeCount;
            public IntPtr attributes;
            public string targetAlias;
            public string userName;
        }

        /// <summary>
        /// Because SetLastError is set, a false result can be explained with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredRead(string target, CRED_TYPE type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] int flags);
    }
}
