/*
 * Splits a USB device interface name into vendor ID, product ID and instance ID, parsing once in
 * the constructor and exposing the results through read-only properties.
 */
using System;
using System.Linq;

namespace BelreNia.DMCore.USB
{
    public class USBDeviceInstancePathInfo
    {
        /// <summary>
        /// vid and pid stay 0 and pnpDeviceID stays null when the name is blank or lacks the
        /// expected parts.
        /// </summary>
        public int vid { get; private set; }
        public int pid { get; private set; }
        public string pnpDeviceID { get; private set; }


        public USBDeviceInstancePathInfo(string dvcname)
        {
            GetInstancePathFields(dvcname);
        }

        private void GetInstancePathFields(string dvcname)
        {
            if (string.IsNullOrWhiteSpace(dvcname))
                return;
            string vidPidSegment = null;
            // Example: "\\?\USB#VID_1234&PID_ABCD#5&abc&0&1#{guid}" gives "VID_1234&PID_ABCD" as
            // the second segment and "5&abc&0&1" as the third; at least three segments are needed.
            string[] segments = dvcname.Split(new char[] { '#' });
            if (segments != null && segments.Length > 2)
            {
                vidPidSegment = segments[1];
                pnpDeviceID = segments[2];
            }
            if (!string.IsNullOrEmpty(vidPidSegment))
            {
                string[] parts = vidPidSegment.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts != null && parts.Length > 1)
                {
                    vid = ParseHexAfterUnderscore(parts[0]);
                    pid = ParseHexAfterUnderscore(parts[1]);
                }
            }
        }

        /// <summary>
        /// Reads the second underscore-separated part as hex: "VID_1234" gives 4660 and "PID_ABCD"
        /// gives 43981; no underscore, or text that is not hex, gives 0.
        /// </summary>
        private int ParseHexAfterUnderscore(string str)
        {
            int number;
            string hexText = str.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault();
            if(!int.TryParse(hexText,System.Globalization.NumberStyles.HexNumber,null,out number))
            {
                return 0;
            }
            return number;
            
        }




    }
}
