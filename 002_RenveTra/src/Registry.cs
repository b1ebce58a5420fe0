using Microsoft.Win32;

namespace RenveTra
{
    /// <summary>
    /// Reads keys and values of the system registry by hive and path.
    /// </summary>
    static class Registry
    {
        public static bool TestRegKey(RegHive hive, string path)
        {
            using (RegistryKey key = OpenKey(hive, path))
            {
                return key != null;
            }
        }

        /// <summary>
        /// The value named valueName under the key, or null when the key or the value is absent.
        /// </summary>
        public static object GetRegKey(RegHive hive, string path, string valueName)
        {
            using (RegistryKey key = OpenKey(hive, path))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }

        private static RegistryKey OpenKey(RegHive hive, string path)
        {
            return RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Default).OpenSubKey(path);
        }
    }
}
