using Microsoft.Virtualization.Client.Management;

/// <summary>
/// Registers one HostEntry per virtual machine of this host, named after the machine and holding
/// the MAC addresses of its network adapters in the form PhysicalAddress.ToString() gives them.
/// </summary>
internal static class Binder
{
	public static void RegisterVms(HostRegistry registry, Logger log)
	{
		IHostComputerSystem host = ObjectLocator.GetHostComputerSystem(Server.LocalHost);
		foreach (IVMComputerSystem vm in host.VMComputerSystems)
		{
			HostEntry entry = new HostEntry();
			entry.SetName(vm.Name);
			foreach (IVMDeviceSetting device in vm.Setting.GetDeviceSettings())
			{
				IEthernetPortSetting port = device as IEthernetPortSetting;
				if (port != null && !string.IsNullOrEmpty(port.NetworkAddress))
				{
					entry.AddAddress(port.NetworkAddress.ToUpperInvariant());
				}
			}
			registry.RegisterHost(entry);
			if (log != null)
			{
				log.Write("VM " + vm.Name + ": " + string.Join(",", entry.GetAddresses().ToArray()), StringTable.gf(1247165086));
			}
		}
	}
}
