using Microsoft.Win32;
using System;

namespace WpfApp.utils
{
    class ComputerInfo
    {
        /// <summary>
        /// The Windows product name, version and build, e.g. "Windows 10 Pro 22H2 (build 19045)";
        /// the runtime's OS version string where the registry cannot be read.
        /// </summary>
        public static string GetOsVersionBuild()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        return key.GetValue("ProductName") + " " + key.GetValue("DisplayVersion") + " (build " + key.GetValue("CurrentBuild") + ")";
                    }
                }
            }
            catch (Exception)
            {
            }
            return Environment.OSVersion.VersionString;
        }
    }
}
