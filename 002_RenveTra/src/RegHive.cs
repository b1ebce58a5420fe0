namespace RenveTra
{
    /// <summary>
    /// The registry hives that Registry reads, numbered as Microsoft.Win32.RegistryHive.
    /// </summary>
    enum RegHive
    {
        HKEY_LOCAL_MACHINE = Microsoft.Win32.RegistryHive.LocalMachine
    }
}
