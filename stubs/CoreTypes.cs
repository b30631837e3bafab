// Stand-ins for the host's shared contract types (Evritra.Modern.CoreTypes), which are not
// available here: the machine information file and the apps-and-tags catalog, both read with
// XmlSerializer.
using System.Collections.Generic;

namespace Evritra.Modern.CoreTypes.Contracts.SystemInformation
{
    public enum EnclosureType
    {
        Unknown,
        Desktop,
        MiniTower,
        Tower,
        SpaceSavingDesktop,
        Laptop
    }

    public enum BrandType
    {
        Unknown,
        Ideapad,
        Evritra
    }

    public class MachineInformation
    {
        public EnclosureType Enclosure { get; set; }
        public BrandType Brand { get; set; }
        public string SubBrand { get; set; }
        public string SerialNumber { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Models.AppTagList
{
    public class AppAndTagCollection
    {
        public List<InstalledApp> InstalledApps { get; set; }
    }

    public class InstalledApp
    {
        public string Key { get; set; }
        public string DisplayName { get; set; }
    }
}
