using System;
using System.Linq;

namespace BelreNia.DMCore.USB
{
    public class USBDeviceInstancePathInfo
    {
        public int vid { get; private set; }
        public int pid { get; private set; }
        public string pnpDeviceID { get; private set; }


        public USBDeviceInstancePathInfo(string dvcname)
        {
            GetInstancePathFields(dvcname);
        }

        /// <summary>
        /// Expects '#'-separated segments, with "VID_xxxx&amp;PID_xxxx" second and the instance ID
        /// third. For example, "a#VID_1A2B&amp;PID_003C#inst#b" gives vid 0x1A2B, pid 0x3C and
        /// pnpDeviceID "inst". Any part that cannot be parsed leaves vid and pid at 0.
        /// </summary>
        private void GetInstancePathFields(string dvcname)
        {
            if (string.IsNullOrWhiteSpace(dvcname))
                return;
            string tmp_vid_pid = null;
            string[] tmpvalue = dvcname.Split(new char[] { '#' });
            if (tmpvalue != null && tmpvalue.Length > 2)
            {
                tmp_vid_pid = tmpvalue[1];
                pnpDeviceID = tmpvalue[2];
            }
            if (!string.IsNullOrEmpty(tmp_vid_pid))
            {
                string[] value = tmp_vid_pid.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                if (value != null && value.Length > 1)
                {
                    vid = GetSubString(value[0]);
                    pid = GetSubString(value[1]);
                }
            }
        }

        private int GetSubString(string str)
        {
            int temp;
            // Takes the text after the first '_' and parses it as hex, so "VID_1A2B" gives 0x1A2B.
            // Missing or non-hex text gives 0.
            string s2 = str.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault();
            if(!int.TryParse(s2,System.Globalization.NumberStyles.HexNumber,null,out temp))
            {
                return 0;
            }
            return temp;
            
        }




    }
}
