namespace ConfigBwH
{
    /// <summary>
    /// A virtual machine's adapter and the id of the switch endpoint it is connected to.
    /// </summary>
    public class VdsLan
    {
        public string VMName { get; private set; }
        public string EndpointId { get; private set; }

        public VdsLan(string vmName, string endpointId)
        {
            VMName = vmName;
            EndpointId = endpointId;
        }
    }
}
