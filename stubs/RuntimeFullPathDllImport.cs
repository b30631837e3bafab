// Stand-in for RuntimeFullPathDllImport and for the native LUDP SDK (ludp.dll) it would load by full
// path; neither can be had here. CreatePInvokeMethod binds the delegate to the stand-in SDK function
// named like the extern it is given (initialize2, trackEvent2, finish). Each returns 0 and logs what
// it received, so the events sent through the SDK can be seen in the log.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.RuntimeFullPathDllImport
{
    public static class RuntimeFullPathDllImport<T> where T : class
    {
        public static T CreatePInvokeMethod(string dllPath, T method)
        {
            string name = ((Delegate)(object)method).Method.Name;
            MethodInfo target = typeof(LudpSdk).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
            return (T)(object)Delegate.CreateDelegate(typeof(T), target);
        }
    }

    /// <summary>
    /// The stand-in SDK functions.
    /// </summary>
    internal static class LudpSdk
    {
        private static int initialize2(IntPtr hWnd, IntPtr config)
        {
            Logger.Log(Logger.LogSeverity.Info, "LUDP initialize2");
            return 0;
        }

        private static int trackEvent2(string sCategory, string sAction, string sLabel, int iValue, int iPairCount, IntPtr pPairs)
        {
            var text = new StringBuilder();
            text.AppendFormat("LUDP trackEvent2 category={0} action={1} label={2} value={3}", FromNarrowed(sCategory), FromNarrowed(sAction), FromNarrowed(sLabel), iValue);
            for (int i = 0; i < iPairCount; i++)
            {
                IntPtr pair = new IntPtr(pPairs.ToInt64() + i * 2 * IntPtr.Size);
                string key = Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(pair));
                string value = Marshal.PtrToStringBSTR(Marshal.ReadIntPtr(pair, IntPtr.Size));
                text.AppendFormat(" {0}={1}", key, value);
            }
            Logger.Log(Logger.LogSeverity.Info, text.ToString());
            return 0;
        }

        private static int finish(bool sync)
        {
            Logger.Log(Logger.LogSeverity.Info, "LUDP finish");
            return 0;
        }

        /// <summary>
        /// The caller hands the SDK the UTF-16 bytes of each string, one byte per char.
        /// </summary>
        private static string FromNarrowed(string text)
        {
            if (text == null)
            {
                return null;
            }
            var bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                bytes[i] = (byte)text[i];
            }
            return Encoding.Unicode.GetString(bytes);
        }
    }
}
