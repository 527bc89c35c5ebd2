using System.Management;

namespace Renmenia.Globals
{
    public static class DeviceIdentity
    {
        /// <summary>
        /// The device id: the UUID of the first Win32_ComputerSystemProduct instance. With no
        /// instances the result is an empty string, and a null UUID value throws.
        /// </summary>
        public static string GetImei()
        {
            using var products = new ManagementClass("Win32_ComputerSystemProduct");
            using var instances = products.GetInstances();
            foreach (ManagementObject item in instances)
                using (item)
                    return item.Properties["UUID"].Value.ToString();
            return string.Empty;
        }
    }
}
