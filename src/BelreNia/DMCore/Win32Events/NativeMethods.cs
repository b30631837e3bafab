using System;
using System.Runtime.InteropServices;

namespace BelreNia.DMCore.Win32Events
{
    /// <summary>
    /// Device notification functions of user32.dll.
    /// </summary>
    internal static class NativeMethods
    {
        public const int DeviceNotifyAllInterfaceClasses = 4;

        /// <summary>
        /// The Win32 DEV_BROADCAST_DEVICEINTERFACE structure; Name is the first character of the
        /// device name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DevBroadcastDeviceinterface
        {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }

        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotificationW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(IntPtr handle);
    }
}
