// Stand-in for PowerShell (System.Management.Automation), which this machine lacks: the members
// the dialog calls. It answers the one script the dialog runs, "Get-VMNetworkAdapter -All", with
// one object per network adapter of hyperv.txt (HostData), the host's own and the machines'.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    public class PowerShell : IDisposable
    {
        private string script;

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            // Replaces any earlier script, unlike PowerShell, where AddScript adds to the commands
            // already queued.
            this.script = script;
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            // Any other script throws here; real PowerShell would run it.
            if (script != "Get-VMNetworkAdapter -All")
            {
                throw new NotSupportedException("The PowerShell stand-in runs only Get-VMNetworkAdapter -All: " + script);
            }
            List<string[]> data = HostData.Read();
            return new Collection<PSObject>(
                data.Where(f => f[0] == "host").Select(f => new PSObject(f[1], true, "", f[3], f[2]))
                .Concat(data.Where(f => f[0] == "nic").Select(f => new PSObject(f[2], false, f[1], f[4], f[3]))).ToList());
        }

        /// <summary>
        /// Empty here; the real Dispose releases the runspace.
        /// </summary>
        public void Dispose() { }
    }

    public class PSObject
    {
        public PSObject(string name, bool isManagementOs, string vmName, string switchName, string macAddress)
        {
            Properties = new PSPropertyInfoCollection();
            Properties.Add("Name", name);
            Properties.Add("IsManagementOs", isManagementOs);
            Properties.Add("VMName", vmName);
            Properties.Add("SwitchName", switchName);
            Properties.Add("MacAddress", macAddress);
        }

        public PSPropertyInfoCollection Properties { get; private set; }
    }

    public class PSPropertyInfoCollection
    {
        private Dictionary<string, PSPropertyInfo> properties = new Dictionary<string, PSPropertyInfo>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string name, object value)
        {
            properties[name] = new PSPropertyInfo { Value = value };
        }

        /// <summary>
        /// Null for a property the object lacks.
        /// </summary>
        public PSPropertyInfo this[string name]
        {
            get
            {
                PSPropertyInfo property;
                return properties.TryGetValue(name, out property) ? property : null;
            }
        }
    }

    public class PSPropertyInfo
    {
        public object Value { get; internal set; }
    }
}
