/*
 * Registers a window handle for device-change notifications, building a filter around one device
 * interface class GUID. The returned handle is kept in a static field so it can be unregistered
 * later. The public constants let the window's message handler recognise device arrival and
 * removal messages.
 */
using System;
using System.Runtime.InteropServices;

namespace BelreNia.DMCore.Win32Events
{
    internal sealed class CardReaderNotification
    {
        private static readonly Guid GuidDevinterfaceCardReader = new Guid("50dd5230-ba8a-11d1-bf5d-0000f805f530");

        public const int WmDevicechange = 0x0219; // device change event  
        public const int DbtDevicearrival = 0x8000; // system detected a new device        
        public const int DbtDeviceremovecomplete = 0x8004; // device is gone    
        private const int DbtDevtypDeviceinterface = 5; // class of devices. This structure is a DEV_BROADCAST_DEVICEINTERFACE structure   

        /// <summary>
        /// Only one registration is held: a second call to the register method replaces this
        /// handle, and unregistering releases only the latest one.
        /// </summary>
        private static IntPtr _notificationHandleDevice;

        public enum SDDevices
        {
            prod_xd = 0,
            sd,
            pcistor,
            prod_card_reader,
            prod_storage_device,
            prod_rtsuerlun,
            prod_sd
        }


        public static void RegisterCardReaderDeviceNotification(IntPtr windowHandle)
        {
            var dbi = new NativeMethods.DevBroadcastDeviceinterface
            {
                DeviceType = DbtDevtypDeviceinterface, Reserved = 0,
                ClassGuid = GuidDevinterfaceCardReader, Name = 0
            };

            // Size is filled in after construction because Marshal.SizeOf measures the marshalled
            // layout of the finished struct.
            dbi.Size = Marshal.SizeOf(dbi);
            IntPtr buffer = Marshal.AllocHGlobal(dbi.Size);
            Marshal.StructureToPtr(dbi, buffer, true);
            _notificationHandleDevice =
                NativeMethods.RegisterDeviceNotification(windowHandle, buffer, NativeMethods.DeviceNotifyAllInterfaceClasses);
            // The call copies the filter, so the buffer is freed once it returns.
            Marshal.FreeHGlobal(buffer);
        }


        public static void UnregisterCardReaderDeviceNotification()
        {
            NativeMethods.UnregisterDeviceNotification(_notificationHandleDevice);
        }
    }
}
