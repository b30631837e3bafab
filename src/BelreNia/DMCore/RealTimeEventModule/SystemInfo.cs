using System;
using System.Management;
using System.Text;
using System.Globalization;
using Evritra.QualityStats.CoreTypes;

namespace BelreNia.DMCore.RealTimeEventModule
{
	/// <summary>
	/// Reads the firmware (SMBIOS) table once, in the constructor. Every exception is swallowed
	/// there, so any property may still be null afterwards. Callers must handle that.
	/// </summary>
	sealed class SystemInfo
	{
        const byte NULL = 0;

        internal string modelNumber { get; private set; }
        internal string serialNumber { get; private set; }
        internal string brand{ get; private set; }
        internal string family{ get; private set; }
        internal string subbrand{ get; private set; }
        internal string os { get; private set; }
        internal string locale { get; private set; }
        internal string country { get; private set; }

        private byte[] raw = null;

		internal SystemInfo(bool SaveInRegistry = false)
		{
            this.raw = null;
            this.modelNumber = null;
            this.serialNumber = null;
            this.brand = null;
            this.subbrand = null;
            this.family = null;
            // Set before the try so region and language are filled in even when the firmware table
            // cannot be read.
            this.country = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            this.locale = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            try
            {
                this.raw = SafeNativeMethods.ReadSMBiosTable();

                // The WMI query is only a fallback for when the native read returns nothing. If it
                // also fails, raw stays empty and parsing leaves every firmware field null.
                if (this.raw == null || this.raw.Length == 0)
                {
                    this.GetSMBiosTableFromWMI();
                }
                this.ParseSMBiosTable();
                // Subbrand becomes the first space-separated word of family. For example, "Alpha
                // Beta 5" gives "Alpha".
                if (this.subbrand == null && this.family != null)
                {
                    this.subbrand = this.family.Split(' ')[0];
                }
                // The checks run in order and the first match wins, so a subbrand containing two
                // keywords gets the earlier brand. Any non-matching subbrand becomes "Other",
                // never null.
                if (this.subbrand != null && this.brand == null)
                {                    
                    if (this.subbrand.Contains("think", StringComparison.OrdinalIgnoreCase))
                    {
                        this.brand = "Think";
                    }
                    else if (this.subbrand.Contains("idea", StringComparison.OrdinalIgnoreCase))
                    {
                        this.brand = "Idea";
                    }
                    else if (this.subbrand.Contains("evritra", StringComparison.OrdinalIgnoreCase))
                    {
                        this.brand = "Evritra";
                    }
                    else if (this.subbrand.Contains("nec", StringComparison.OrdinalIgnoreCase))
                    {
                        this.brand = "NEC";
                    }
                    else if (this.subbrand.Contains("medion", StringComparison.OrdinalIgnoreCase))
                    {
                        this.brand = "Medion";
                    }
                    else
                    {
                        this.brand = "Other";
                    }
                }
            }
            catch
            {
            }

		}

        /*
        * ParseType0SMBiosStructure
        * Parse Type 0 SMBios structure
        * @param curLen - Offset into raw array for this structure
        * @param enclosureType - enclosure type read from the structure
        * @param brandType - brand type read from the structure
        */
        void ParseType0SMBiosStructure(int curLen, out byte enclosureType, out byte brandType)
        {

            // Defaults stay 0 if offset 16 is past the array. This keeps IsIdeaPad false, so the
            // type 1 serial is used.
            enclosureType = 0;
            brandType = 0;

            try
            {
                // The low 3 bits become enclosureType and the high 5 bits become brandType. For
                // example, 0x1A gives enclosure 2 (0x1A & 7) and brand 3 (0x18 >> 3), which is the
                // pair IsIdeaPad matches.
                enclosureType = (byte)(raw[(curLen + 16)] & 0x7);
                brandType = (byte)((raw[(curLen + 16)] & 0xf8) >> 3);
            }
            catch
            {

            }

        }

        /*
        * ParseType1SMBiosStructure
        * Parse Type 1 SMBios structure
        * @param curLen - Offset into raw array for this structure
        * @param serial_type1 - serial string from this structure
        */
        void ParseType1SMBiosStructure(int curLen, out string serial_type1)
        {
            // model number
            if (this.modelNumber == null)
                this.modelNumber = GetString(raw[curLen + 5], curLen);

            // serial string
            serial_type1 = GetString(raw[curLen + 7], curLen);

            // family name
            if (this.family == null)
            {
                // The byte at offset 6 is tried first; offset 26 is used only when that yields no
                // string. Offsets count from the structure start.
                this.family = GetString(raw[curLen + 6], curLen);
                if (this.family == null || this.family.Length == 0)
                    this.family = GetString(raw[curLen + 26], curLen);
            }
        }
        /*
        * ParseSMBiosTable
        * Parse SMBios table as returned by calling NtGetSystemFirmwareTable
        * NtGetSystemFirmwareTable(Signature==='RSMB')
        * Prototype: NTSTATUS NtGetSystemFirmwareTable(ULONG Signature, PVOID,TableID, PVOID pBuffer, ULONG BufferLength, PULONG ReturnLength)
        * Argument: pBuffer BYTE Table - SMBIOS Structure
        * BYTE MajorVersion
        * BYTE MinorVersion
        * BYTE DmiRevision 
        * DWORD Length - Length
        */
        void ParseSMBiosTable()
        {
            byte enclosureType = NULL;
            byte brandType = NULL;
            string serial_type1 = null, serial_type2 = null;

            // With no table, serialNumber stays null because the serial selection below is
            // skipped.
            if (this.raw == null || this.raw.Length == 0)   return ;

            // Each step jumps by formatted length plus string section. The count includes repeats
            // of the same type, so three type 0 structures also stop the walk.
            for (int i = 0, count=0; i < raw.Length; i += GetLengthOfStructure(i))
            {
                if(raw[i] == 0)
                {
                    ParseType0SMBiosStructure(i, out enclosureType, out brandType);
                    if (++count >= 3)
                        break;
                }
                else if (0x01 == raw[i])
                {
                    ParseType1SMBiosStructure(i, out serial_type1);
                    if (++count >= 3)
                        break;
                }
                else if (0x02 == raw[i])
                {
                    serial_type2 = GetString(raw[i + 7], i);
                    if (++count >= 3)
                        break;
                }
            }

            // serial string
            if (this.serialNumber == null)
            {
                // The type 2 serial is chosen only for brandType 3 with enclosureType 2. Otherwise
                // the type 1 serial is used, even if it is null.
                if (IsIdeaPad(brandType, enclosureType))
                    this.serialNumber = serial_type2;
                else
                    this.serialNumber = serial_type1;
            }
        }

        bool IsIdeaPad(byte _brandType, byte _enclosureType)
        {
            return (3 == _brandType && 2 == _enclosureType);
        }
        /*
        * GetLengthOfStructure
        * Get structure length: structure header + structure strings
        * @param p pointer to current structure
        * Variable a - overall size 
        * Need to increment till we find 0x00 0x00 (String Section terminator)
        */
        int GetLengthOfStructure(int p)
        {
            // A structure is raw[p+1] formatted bytes followed by NUL-terminated strings, with an
            // extra NUL ending the set. For example, length 27 with strings "A\0B\0\0" gives 27 +
            // 5 = 32.
            int a = raw[p + 1]; // At Structure header Offset 0 (Type) and Offset 1(Length)
            // Nothing checks the array end. A table without the double-NUL throws IndexOutOfRange,
            // which the constructor swallows.
            for (; raw[p + a] != 0 || raw[p + a + 1] != 0; a++) ;
            return a + 2;
        }
        /*
        * GetString
        * Get string (if any) at pointer+strNum
        * @param strNum
        * @param p pointer setup to get string
        **/
        string GetString(int strNum, int p)
        {
            int i = 1;
            // String numbers are 1-based; 0 means the field has no string. For example, strNum 3
            // skips two strings.
            p += raw[p + 1]; // p points to start of the current structure strings

            if (strNum == 0 || raw[p] == 0)
                return null; // second raw[p]==0 is no strings in this structure.

            while (i != strNum)
            {
                for (; raw[p] != 0; p++);
                p++;
                i++;
            }

            int sLen = 0;
            for (; raw[p + sLen] != 0; sLen++) ; // length of this string

            // An empty string comes back as null, not "".
            if (sLen == 0)
                return null;

            // Encoding.ASCII turns bytes above 0x7F into '?'.
            return Encoding.ASCII.GetString(raw, p, sLen);
        }
        /*
        * GetSMBiosTableFromWMI
        * Get raw SMBios table from WMI if API API call NtGetSystemFirmwareTable fails
        **/
        bool GetSMBiosTableFromWMI()
        {
            bool bResult = false;

            using (ManagementObjectSearcher searcher = new
                ManagementObjectSearcher(@"root\WMI", @"SELECT SMBiosData FROM MSSMBios_RawSMBiosTables"))
            {
                try
                {
                    using ManagementObjectCollection objCol = searcher.Get();
                    if (objCol != null)
                    {
                        foreach (ManagementObject data in objCol)
                        {
                            // Only the first returned instance is used.
                            this.raw = (byte[])data["SMBiosData"];
                            break;
                        }
                    }
                    if (this.raw != null && this.raw.Length > 0)
                    {
                        bResult = true;
                    }
                }
                catch
                {

                }
            }
            return bResult;
        }

	}
}
