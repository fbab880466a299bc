namespace ConfigBwH
{
    /// <summary>
    /// One network adapter as Get-VMNetworkAdapter reports it; VMName is empty for the host's own.
    /// </summary>
    class PsVdsLan
    {
        public string SwitchName { get; private set; }
        public string VMName { get; private set; }
        public string MacAddress { get; private set; }

        public PsVdsLan(string name, bool isManagementOs, string switchName, string vmName, string macAddress)
        {
            SwitchName = switchName;
            VMName = vmName;
            MacAddress = macAddress;
        }
    }
}
