/*
 * Keeps one string in the Windows Credential Manager as a generic credential under a fixed target
 * name. PutCredential writes it as UTF-16 bytes persisted for the local machine, GetCredential
 * reads it back into a string, and GetUserId takes the first of two comma-separated parts as a
 * user id, falling back to a new GUID.
 */
using Evritra.Modern.Utilities.Services.Logging;
using NativeMethods = Evritra.Modern.Plugins.BelreNia.DMCore.NativeMethods;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace BelreNia.DMCore.Utilities
{
    public static class CredentialMethods
    {
        private static readonly string DMCredential = "DeviceMetrics";
        private static readonly string DMCredentialUserName = "DeviceMetricsUserName";

        public static string GetCredential()
        {
            string storedValue = "";

            try
            {
                IntPtr credptr;
                // When CredRead fails, storedValue stays empty, so a missing credential and a read
                // error both give an empty string; exceptions are logged only at Debug level.
                if (NativeMethods.NativeMethods.CredRead(DMCredential, NativeMethods.NativeMethods.CRED_TYPE.GENERIC, 0, out credptr))

                {
                    var credentialValue =
                    (NativeMethods.NativeMethods.CREDENTIAL)Marshal.PtrToStructure(credptr,
                                                      typeof(NativeMethods.NativeMethods.CREDENTIAL));

                    // Convert the value from a  pointer into a .NET string.
                    storedValue = Marshal.PtrToStringUni(
                       credentialValue.credentialBlob,
                       credentialValue.credentialBlobSize / 2);// Divide by 2 because the string is in Unicode

                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, @"Exception occure in GetCredential " + ex.Message);
            }
            return storedValue;
        }

        public static string GetUserId()
        {
            // A stored value of exactly two comma-separated parts gives its first part when that
            // part is 36 characters, the length of a hyphenated GUID string; any other shape, or
            // no credential, falls through to a new GUID.
            string csvMachineId = GetCredential();
            string userId = string.Empty;
            if (!string.IsNullOrEmpty(csvMachineId))
            {
               if (csvMachineId.Contains(','))
               {
                    string[] machineIds = csvMachineId.Split(',');

                    if (machineIds.Length == 2)
                    {
                        if (machineIds[0].Length == 36)
                        {
                            userId = machineIds[0];
                        }
                    }
               }
            }
            if (string.IsNullOrEmpty(userId))
            {
                   // The generated GUID is not stored here, so each call without a valid
                   // credential returns a different id unless the caller saves it through
                   // PutCredential.
                   userId = Guid.NewGuid().ToString();
            }

            return userId;
        }

        public static void PutCredential(string value)
        {
            //if value is null return
            if (value == null)
            {
                return;
            }
            NativeMethods.NativeMethods.CREDENTIAL newCredential = new NativeMethods.NativeMethods.CREDENTIAL();
            newCredential.type = NativeMethods.NativeMethods.CRED_TYPE.GENERIC;
            newCredential.targetName = DMCredential;
            newCredential.credentialBlob =
                    Marshal.StringToCoTaskMemUni(value);
            // Byte count of the UTF-16 text, two bytes per character, matching the halving in
            // GetCredential: a 3-character value is stored as 6 bytes and read back as 3
            // characters.
            newCredential.credentialBlobSize = Encoding.Unicode.GetByteCount(value);
            newCredential.persist = NativeMethods.NativeMethods.PERSISTANCE_MODE.LOCAL_MACHINE;
            newCredential.attributeCount = 0;
            newCredential.userName = DMCredentialUserName;


            // A failed write is only logged at Debug level; the caller gets no result.
            if (!NativeMethods.NativeMethods.CredWrite(ref newCredential, 0))
            {
                Logger.Log(Logger.LogSeverity.Debug, @"Fail to put credWrite");
            }
        }
    }
}
