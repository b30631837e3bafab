using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelreNia.DMCore.LUDP.ChinaSDK
{
    /// <summary>
    /// Managed wrappers over the native SDK functions, which are bound to ludp.dll by full path
    /// through PInvokeHelper.
    /// </summary>
    public sealed class LudpInterface
    {
        /***********************************************************************
         * Initialize the ludp with the configs.
         * The configs are arranged in the LUDP_CONFIG struct, all items are required.
         * @param hWnd The window handle to accept the message called when the color theme updated
         * @param config The pointer of the configuration struct
         * @returns LUDP status code.
         * *********************************************************************/
        public static int Initialize2(IntPtr hWnd, LUDP_CONFIG config)
        {
            // The buffer and its strings are freed right after the call, so the configuration is
            // valid only while initialize2 runs.
            var configPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LUDP_CONFIG)));
            Marshal.StructureToPtr(config, configPointer, false);
            var result = PInvokeHelper.initialize.Invoke(hWnd, configPointer);
            Marshal.DestroyStructure(configPointer, typeof(LUDP_CONFIG));
            Marshal.FreeHGlobal(configPointer);
            return result;
        }

        /***********************************************************************
         * Track the event timestamp, you may better call it in another thread.
         * All string shouldn't be longer than 128 chars and canbe UTF-8 encoded.
         * @param sCategory The event category
         * @param sAction The event action
         * @param sLabel The label or name of the event
         * @param iValue The value to index the event
         * @param listParams The parameters list follows the event
         * @returns LUDP status code.
         * *********************************************************************/
        public static int TrackEvent(string sCategory, string sAction, string sLabel, int iValue, List<Tuple<String, String>> listParams)
        {
            // listParams must not be null. An empty list allocates a zero-size block and passes a
            // count of 0.
            var numOfParams = listParams.Count;
            var pairs = new ParamPair[numOfParams];

            for (var i = 0; i < numOfParams; i++)
            {
                // Each key and value is marshalled to a BSTR; the pairs hold only the pointers.
                var key = Marshal.StringToBSTR(listParams[i].Item1);
                var value = Marshal.StringToBSTR(listParams[i].Item2);

                pairs[i].Key = key;
                pairs[i].Value = value;
            }

            var pointerToPairs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ParamPair)) * numOfParams);
            for (var i = 0; i < numOfParams; i++)
            {
                // Pair i starts at base + i × pair size. For example, with 16-byte pairs the third
                // pair starts at offset 32.
                var pointerToPair = new IntPtr(pointerToPairs.ToInt64() + Marshal.SizeOf(typeof(ParamPair)) * i);
                Marshal.StructureToPtr(pairs[i], pointerToPair, true);
            }

            //Call LUDP interface
            var result = PInvokeHelper.TrackEvent.Invoke(sCategory, sAction, sLabel, iValue, numOfParams, pointerToPairs);

            // The pair array and its strings are freed after the call, so they are valid only while
            // trackEvent2 runs.
            Marshal.FreeHGlobal(pointerToPairs);
            for (var i = 0; i < numOfParams; i++)
            {
                Marshal.FreeBSTR(pairs[i].Key);
                Marshal.FreeBSTR(pairs[i].Value);
            }
            return result;
        }

        /***********************************************************************
         * Finish the ludp, posting the events synchronously before the ludp thread finished.
         * *********************************************************************/
        public static void Finish()
        {
            // Passes sync = true so queued events are posted before the SDK thread ends.
            // LUDPEventAgent calls this from its finalizer.
            PInvokeHelper.FinishEvent.Invoke(true);
        }
    }

    internal class PInvokeHelper
    {
        /// <summary>
        /// Relative to the system drive root; GetCDrive supplies the root in front of it.
        /// </summary>
        static string LudpDllPath = @"ProgramData\Evritra\ImController\Plugins\BelreNia\x86\ludp.dll";
        private static string GetCDrive
        {
            get
            {
                try
                {
                    // Example return C:\"
                    string letter = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                    return letter ?? "C:" + System.IO.Path.DirectorySeparatorChar;
                }
                catch
                {
                    return @"C:\"; // should exist and holds the OS, may not always be C: though
                }
            }
        }

        /// <summary>
        /// Callers invoke the delegates built by CreatePInvokeMethod from the full ludp.dll path
        /// together with these declarations, not the externs directly.
        /// </summary>
        [DllImport("Dummy.dll, CharSet = CharSet.Unicode", EntryPoint = "initialize2")]
        private static extern int initialize2([In] IntPtr hWnd, [In]IntPtr config);
        public delegate int initializeDelegate([In] IntPtr hWnd, [In] IntPtr config);
        /// <summary>
        /// Static initializers run on first use of PInvokeHelper, so the DLL path is resolved once
        /// per process.
        /// </summary>
        public static initializeDelegate initialize = Evritra.RuntimeFullPathDllImport.RuntimeFullPathDllImport<initializeDelegate>.CreatePInvokeMethod(GetCDrive + LudpDllPath, initialize2);

        [DllImport("Dummy.dll, CharSet = CharSet.Unicode", EntryPoint = "trackEvent2")]
        private static extern int trackEvent2([In] string sCategory, [In] string sAction, [In] string sLabel, [In] int iValue, [In] int iPairCount, [In] IntPtr pPairs);
        public delegate int TrackEventDelegate([In] string sCategory, [In] string sAction, [In] string sLabel, [In] int iValue, [In] int iPairCount, [In] IntPtr pPairs);
        public static TrackEventDelegate TrackEvent = Evritra.RuntimeFullPathDllImport.RuntimeFullPathDllImport<TrackEventDelegate>.CreatePInvokeMethod(GetCDrive + LudpDllPath, trackEvent2);

        [DllImport("Dummy.dll, CharSet = CharSet.Unicode", EntryPoint = "finish")]
        public static extern int finish([In] bool sync = true);
        public delegate int FinishDelegate([In] bool sync = true);
        public static FinishDelegate FinishEvent = Evritra.RuntimeFullPathDllImport.RuntimeFullPathDllImport<FinishDelegate>.CreatePInvokeMethod(GetCDrive + LudpDllPath, finish);
    }
}
