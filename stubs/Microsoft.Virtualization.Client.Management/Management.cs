// Stand-in for the Hyper-V management API (Microsoft.Virtualization.Client.Management), which
// only a Hyper-V host has: the members the capture service and the dialog call, answering from
// hyperv.txt (HostData), read afresh on every lookup and refresh.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Virtualization.Client.Management
{
    public enum VMComputerSystemState { Running, PowerOff, ShuttingDown, Paused }

    public enum VMDeviceSettingType { Ethernet, Synthetic }

    public enum SummaryInformationRequest { Memory }

    public interface IVirtualizationManagementObject { }

    public interface IVMTask { bool IsCompleted { get; } }

    public interface ILanEndpoint
    {
        ILanEndpoint OtherEndpoint { get; }
        string InstanceId { get; }
    }

    public interface IEthernetPort { ILanEndpoint LanEndpoint { get; } }

    public interface IVMDeviceSetting
    {
        VMDeviceSettingType VMDeviceSettingType { get; }
        string ManagementPath { get; }
    }

    public interface IEthernetPortSetting : IVMDeviceSetting, IVirtualizationManagementObject
    {
        string NetworkAddress { get; }
        IEthernetPort EthernetDevice { get; }
    }

    public interface IVMComputerSystemSetting { IEnumerable<IVMDeviceSetting> GetDeviceSettings(); }

    public interface IVMComputerSystem
    {
        string Name { get; }
        IVMComputerSystemSetting Setting { get; }
        IVMTask BeginSetState(VMComputerSystemState state);
    }

    public interface IHostComputerSystem
    {
        void UpdateAssociationCache();
        void UpdatePropertyCache();
        IEnumerable<IVMComputerSystem> VMComputerSystems { get; }
        List<SummaryInformation> GetAllSummaryInformation(SummaryInformationRequest request);
    }

    public interface IVirtualEthernetSwitchPort
    {
        string FriendlyName { get; }
        string Name { get; }
        ILanEndpoint LanEndpoint { get; }
    }

    public interface IVirtualEthernetSwitch
    {
        string FriendlyName { get; }
        IEnumerable<IVirtualEthernetSwitchPort> SwitchPorts { get; }
    }

    public interface IVirtualSwitchManagementService
    {
        void UpdateAssociationCache();
        void UpdateExternalNetworkPorts(TimeSpan timeout);
        void UpdateInternalEthernetPorts(TimeSpan timeout);
        void UpdateSwitches(TimeSpan timeout);
        IEnumerable<IVirtualEthernetSwitch> VirtualSwitches { get; }
    }

    public class SummaryInformation
    {
        public string InstanceId { get; set; }
    }

    public class Server
    {
        public static readonly Server LocalHost = new Server();
    }

    public static class ObjectLocator
    {
        /// <summary>
        /// The server argument is ignored, and every call builds a fresh Host from hyperv.txt,
        /// whereas the real locator connects to the given server's Hyper-V management service.
        /// </summary>
        public static IHostComputerSystem GetHostComputerSystem(Server server)
        {
            return new Host();
        }

        public static IVirtualSwitchManagementService GetVirtualSwitchManagementService(Server server)
        {
            return new Host();
        }

        /// <summary>
        /// Machines are matched by their name here, and GetAllSummaryInformation below puts that
        /// name in InstanceId, whereas Hyper-V identifies a machine by a GUID that differs from its
        /// display name.
        /// </summary>
        public static IVMComputerSystem GetVMComputerSystem(Server server, string instanceId)
        {
            return new Host().Vms.FirstOrDefault(vm => vm.Name == instanceId);
        }

        public static IVirtualizationManagementObject GetVirtualizationManagementObject(Server server, string path)
        {
            return new Host().Vms.SelectMany(vm => vm.Nics).FirstOrDefault(nic => nic.ManagementPath == path);
        }
    }

    internal class Host : IHostComputerSystem, IVirtualSwitchManagementService
    {
        internal List<Vm> Vms;
        private List<string[]> data;

        public Host()
        {
            UpdateAssociationCache();
        }

        public void UpdateAssociationCache()
        {
            data = HostData.Read();
            Vms = data.Where(f => f[0] == "vm").Select(f => new Vm(f[1],
                data.Where(n => n[0] == "nic" && n[1] == f[1]).Select(n => new Nic(n[2], n[3], n[4])).ToList())).ToList();
        }

        public void UpdatePropertyCache() { UpdateAssociationCache(); }
        public void UpdateExternalNetworkPorts(TimeSpan timeout) { UpdateAssociationCache(); }
        public void UpdateInternalEthernetPorts(TimeSpan timeout) { UpdateAssociationCache(); }
        public void UpdateSwitches(TimeSpan timeout) { UpdateAssociationCache(); }

        public IEnumerable<IVMComputerSystem> VMComputerSystems { get { return Vms.Cast<IVMComputerSystem>(); } }

        public List<SummaryInformation> GetAllSummaryInformation(SummaryInformationRequest request)
        {
            return Vms.Select(vm => new SummaryInformation { InstanceId = vm.Name }).ToList();
        }

        public IEnumerable<IVirtualEthernetSwitch> VirtualSwitches
        {
            get
            {
                List<Nic> nics = data.Where(f => f[0] == "host").Select(f => new Nic(f[1], f[2], f[3]))
                    .Concat(Vms.SelectMany(vm => vm.Nics)).ToList();
                return data.Where(f => f[0] == "switch")
                    .Select(f => new Switch { FriendlyName = f[1], SwitchPorts = nics.Where(n => n.Switch == f[1]).ToList() }).ToList();
            }
        }
    }

    internal class Switch : IVirtualEthernetSwitch
    {
        public string FriendlyName { get; set; }
        public IEnumerable<IVirtualEthernetSwitchPort> SwitchPorts { get; set; }
    }

    internal class Vm : IVMComputerSystem, IVMComputerSystemSetting, IVMTask
    {
        internal List<Nic> Nics;

        public Vm(string name, List<Nic> nics)
        {
            Name = name;
            Nics = nics;
        }

        public string Name { get; private set; }
        public IVMComputerSystemSetting Setting { get { return this; } }
        /// <summary>
        /// Always true, so a state change counts as finished at once; in Hyper-V a state change
        /// runs as a job that completes later.
        /// </summary>
        public bool IsCompleted { get { return true; } }

        public IEnumerable<IVMDeviceSetting> GetDeviceSettings() { return Nics.Cast<IVMDeviceSetting>(); }

        /// <summary>
        /// Writes the new state into this machine's line of hyperv.txt; the change is then complete.
        /// </summary>
        public IVMTask BeginSetState(VMComputerSystemState state)
        {
            string[] lines = File.ReadAllLines(HostData.FilePath);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] f = lines[i].Split(';');
                if (f.Length > 1 && f[0].Trim() == "vm" && f[1].Trim() == Name)
                {
                    lines[i] = "vm;" + Name + ";" + state;
                }
            }
            File.WriteAllLines(HostData.FilePath, lines);
            return this;
        }
    }

    internal class Endpoint : ILanEndpoint
    {
        public ILanEndpoint OtherEndpoint { get; set; }
        public string InstanceId { get; set; }
    }

    /// <summary>
    /// An adapter, of a machine or of the host, together with the switch port it is connected to:
    /// the adapter's endpoint is "Microsoft:{ADAPTER}", the port's "Microsoft:SWITCH\MAC".
    /// </summary>
    internal class Nic : IEthernetPortSetting, IEthernetPort, IVirtualEthernetSwitchPort
    {
        internal string Switch;
        private string adapter;
        private Endpoint adapterEnd;
        private Endpoint portEnd;

        public Nic(string adapter, string mac, string switchName)
        {
            this.adapter = adapter;
            NetworkAddress = mac;
            Switch = switchName;
            adapterEnd = new Endpoint { InstanceId = "Microsoft:{" + adapter + "}" };
            portEnd = new Endpoint { InstanceId = "Microsoft:" + switchName + "\\" + mac, OtherEndpoint = adapterEnd };
            adapterEnd.OtherEndpoint = portEnd;
        }

        public string NetworkAddress { get; private set; }
        /// <summary>
        /// Every adapter reports Synthetic in this stub, whereas Hyper-V machines can also have
        /// legacy, emulated network adapters.
        /// </summary>
        public VMDeviceSettingType VMDeviceSettingType { get { return VMDeviceSettingType.Synthetic; } }
        public string ManagementPath { get { return NetworkAddress; } }
        public IEthernetPort EthernetDevice { get { return this; } }
        ILanEndpoint IEthernetPort.LanEndpoint { get { return adapterEnd; } }

        public string FriendlyName { get { return adapter + "_" + Switch + "Port"; } }
        public string Name { get { return NetworkAddress; } }
        ILanEndpoint IVirtualEthernetSwitchPort.LanEndpoint { get { return portEnd; } }
    }
}
