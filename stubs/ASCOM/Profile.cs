// Stand-in for the ASCOM Platform's ASCOM.Helper.Profile, which no registry serves here: it keeps
// the drivers of each device type in the current user's registry (on Linux, Mono keeps it in files
// under ~/.mono/registry), one key per driver ID under SOFTWARE\ASCOM\<DeviceTypeV> Drivers, whose
// default value is the driver's description.
using Microsoft.Win32;

namespace ASCOM.Helper
{
    public class Profile
    {
        public string DeviceTypeV { get; set; }

        public void Register(string DriverID, string DescriptiveName)
        {
            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(DriverKey(DriverID)))
            {
                Key.SetValue("", DescriptiveName);
            }
        }

        public void Unregister(string DriverID)
        {
            Registry.CurrentUser.DeleteSubKeyTree(DriverKey(DriverID), false);
        }

        private string DriverKey(string DriverID)
        {
            return "SOFTWARE\\ASCOM\\" + DeviceTypeV + " Drivers\\" + DriverID;
        }
    }
}
