using System;
using System.Runtime.InteropServices;

namespace BelreNia.DMCore.LUDP.ChinaSDK
{
    /// <summary>
    /// Configuration handed to the SDK's initialize2, laid out as the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LUDP_CONFIG
    {
        public string AppToken;
        public string AppVersionName;
        public int AppVersionCode;
        public string CacheDir;
        public bool CustomProxy;
        public int LogLevel;
        public int CacheMaxSize;
    }

    /// <summary>
    /// One event parameter: BSTR pointers to its key and value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ParamPair
    {
        public IntPtr Key;
        public IntPtr Value;
    }
}
