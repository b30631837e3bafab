/*
 * Declares Win32 imports and reads the raw SMBIOS firmware table. ReadSMBiosTable calls
 * GetSystemFirmwareTable twice: first with no buffer to learn the size, then into unmanaged memory
 * of that size. It returns a managed copy, or null on failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BelreNia.DMCore.RealTimeEventModule
{
    static class SafeNativeMethods
    {
        internal const int WM_CLOSE = 0x10;
        internal const uint RSMB = 0x52534D42;

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        internal static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("secur32.dll", CharSet = CharSet.Auto)]
        internal static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref UInt32 userNameSize);

        [DllImport("kernel32.dll")]
        internal static extern UInt32 GetSystemFirmwareTable([In] UInt32 signature, [In] UInt32 tableID, [Out] IntPtr buffer, [In] UInt32 bufferSize);

        internal static byte[] ReadSMBiosTable()
        {
            byte[] bytes = null;
            IntPtr memory = IntPtr.Zero;

            try
            {
                // With a null buffer and size 0, the call returns the number of bytes needed, or 0
                // on failure, which skips everything else.
                uint Size = GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);

                if (0 < Size)
                {
                    memory = Marshal.AllocHGlobal((int) Size);

                    uint Retrieved = GetSystemFirmwareTable(RSMB, 0, memory, Size);

                    // The bytes are copied only when the second call fills exactly the size
                    // reported by the first; otherwise null is returned.
                    if ((0 < Retrieved) && (Size == Retrieved))
                    {
                        // The first 8 bytes are the RawSMBIOSData header fields before the table
                        // data, so only the table itself is returned.
                        bytes = new byte[Size - 8]; // Trim header

                        Marshal.Copy(new IntPtr(memory.ToInt64() + 8), bytes, 0, (int) (Size - 8));
                    }

                    // The memory is set to zero after freeing so the finally block does not free
                    // it again. The finally frees it only when an exception came after the
                    // allocation.
                    Marshal.FreeHGlobal(memory);
                    memory = IntPtr.Zero;
                }
            }
            catch
            {
                bytes = null;
            }
            finally
            {
                try
                {
                    if (IntPtr.Zero != memory)
                    {
                        Marshal.FreeHGlobal(memory);
                        memory = IntPtr.Zero;
                    }
                }
                catch
                {

                }
            }

            return bytes;
        }
    }
}
