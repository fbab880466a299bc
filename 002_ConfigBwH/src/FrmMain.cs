/*
 * Loads settings from option.ini and mail.ini in the startup folder, lists the SharpPcap capture
 * interfaces, and writes every setting back when OK is pressed. Selecting an interface shows its
 * name, MAC and IP addresses, then tries to match it to a Hyper-V virtual switch in two ways:
 * first through the virtualization client's switch ports, then through PowerShell
 * Get-VMNetworkAdapter output, which sets the count of VM adapters on that switch. Check switch
 * opens the selected device in promiscuous mode and counts packets on the capture thread, passing
 * label updates back to the UI thread. The button's Tag holds the capture state, and Dispose stops
 * a running capture. Form1_Load must run first, because it sets the file paths and reads the
 * option.ini text that _get_ini_info parses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using SharpPcap.LibPcap;
using System.IO;
using System.Management;
using Microsoft.Virtualization.Client.Management;
using System.Management.Automation;
using parsercmd;

namespace ConfigBwH
{
    public class FrmMain : Form
    {
        /// <summary>
        /// Full text of option.ini, read once in Form1_Load and parsed key by key in _get_ini_info;
        /// saving rebuilds the file from the controls instead of editing this text.
        /// </summary>
        string lines;
        /// <summary>
        /// Interface value from option.ini. _get_pcap preselects the list row whose device name
        /// equals it exactly, case included.
        /// </summary>
        string _nic;
        /// <summary>
        /// KeySysUrl and QueueMax have no controls on the form, so _url_key and _max carry them
        /// from load to btnOK_Click, which writes them back unchanged so a save does not drop them.
        /// </summary>
        string _url_key;
        string _max;

        /// <summary>
        /// Device list behind lstNic. lstNic_SelectedIndexChanged indexes it by the device name
        /// stored in the row's second column.
        /// </summary>
        LibPcapLiveDeviceList devices;
        /// <summary>
        /// Interface being shown. _get_pcap sets it for the saved interface, and every selection
        /// change replaces it.
        /// </summary>
        LibPcapLiveDevice device;
        /// <summary>
        /// WMI scope for root\virtualization, created at the end of _get_pcap. The WMI helpers
        /// below take their scope as a parameter rather than reading this field.
        /// </summary>
        ManagementScope scope;
        /// <summary>
        /// Created once in Form1_Load and reused, so its text boxes keep the mail.ini values
        /// between openings of the mail dialog.
        /// </summary>
        FrmMail frmMail;

        string ini_file = "";
        string ini_file_mail = "";
        /// <summary>
        /// Packets counted during a switch check. The capture thread increments it and the UI
        /// thread resets it, both under _lock.
        /// </summary>
        long _packets_count = 0;

        /// <summary>
        /// Device list and device used only by the switch check. dev_check is found again by name
        /// on each start and set back to null on stop.
        /// </summary>
        LibPcapLiveDeviceList devices_check;
        LibPcapLiveDevice dev_check;

        private object _lock = new object();
        StreamWriter log_file;

        /// <summary>
        /// Rows from Get-VMNetworkAdapter -All. get_vds_list_by_network rebuilds them on every
        /// interface selection.
        /// </summary>
        List<PsVdsLan> ps_vds_list; 

        /// <summary>
        /// Set in Form1_Load before the first log_write. An empty path would make the StreamWriter
        /// constructor throw.
        /// </summary>
        string path_log = "";

        /// <summary>
        /// Container that owns imgNic. It is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListView lstNic;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ImageList imgNic;
        private System.Windows.Forms.TextBox txtInfo;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtKey;
        private System.Windows.Forms.TextBox txtLogFolder;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox cmbUpdate;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnLogFolder;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.TextBox txtTriggerValue;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox cmbTriggerAction;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox txtTrigerCommand;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.FolderBrowserDialog dlgFolder;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button btnMailOptions;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label lblSwitch;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label lblVDS;
        private System.Windows.Forms.Button btnCheckSwitch;
        private System.Windows.Forms.Label lblPacketsOnSwitch;
        private System.Windows.Forms.ComboBox cmbVmAction;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.ComboBox cmbTime;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.CheckBox chkDebug;
        private System.Windows.Forms.ComboBox cmbDebugVM;

        public FrmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends one line of local time, a tab and the text. The file is opened and closed on
        /// each call, so every entry is on disk before the next step runs, including a Hyper-V call
        /// that may throw.
        /// </summary>
        private void log_write(string item)
        {
            using (StreamWriter log = new StreamWriter(path_log,true))
            {
                log.WriteLine(DateTime.Now.ToString() + "\t" + item);
                log.Close();
            }
            
        }

        /// <summary>
        /// Sets the paths, fills the VM list, then loads settings and interfaces. If option.ini is
        /// missing, the form shows an error and closes without loading anything.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            frmMail = new FrmMail();

            string start_path = Application.StartupPath;
            ps_vds_list = new List<PsVdsLan>();
            
            ini_file = start_path + "\\option.ini";
            ini_file_mail = start_path + "\\mail.ini";

            path_log = start_path + "\\configbwh.log";
            log_write("====>>>");
            // Runs before _get_ini_info so the saved DebugVmName can be matched against the VM
            // names already in cmbDebugVM.
            GetVdsList();

            if (File.Exists(ini_file))
            {
                // Selecting the first action raises SelectedIndexChanged, which decides whether
                // the mail button or the command box is visible. This happens before _get_ini_info
                // applies the saved action.
                cmbTriggerAction.SelectedIndex = 0;
                lines = System.IO.File.ReadAllText(ini_file);
                _get_ini_info();
                _get_ini_mail_info();

                // Must follow _get_ini_info, because _get_pcap uses _nic to preselect the saved
                // interface.
                _get_pcap();
                // Called directly so the info box and switch labels show details for the interface
                // preselected from option.ini.
                lstNic_SelectedIndexChanged(this, null);
            }
            else
            {
                MessageBox.Show("INI file not found.", "BwHyperV", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// The mail button and the command text box sit at the same place in the Trigger group.
        /// "mail" shows the button, and "url" or "cmd" show the text box.
        /// </summary>
        private void cmbTriggerAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnMailOptions.Visible = (cmbTriggerAction.Text == "mail");
            txtTrigerCommand.Visible = !btnMailOptions.Visible;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Adds one row per capture device: the Description in the Name column and the device name
        /// in the ID column. The device name is the key used by selection, saving and the switch
        /// check. With no devices, OK is disabled and the method returns before the WMI scope is
        /// created.
        /// </summary>
        private void _get_pcap()
        {
            devices = LibPcapLiveDeviceList.Instance;

            if (devices.Count < 1)
            {
                MessageBox.Show("Interfaces not found.");
                btnOK.Enabled = false;
                return;
            }

            int i = 0;
            ListViewItem lviw;
            foreach (LibPcapLiveDevice dev in devices)
            {
                lviw = new ListViewItem();
                lviw.Text = dev.Description;
                lviw.SubItems.Add(dev.Name);
                
                lviw.ImageIndex = 1;

                lstNic.Items.Add(lviw);
                
                // Exact, case-sensitive match against the saved Interface. If nothing matches, no
                // row is selected and device stays unset until the user picks one.
                if (dev.Name == _nic)
                {
                    device = dev;
                    lviw.Selected = true;
                }
                i++;
            }

            scope = new ManagementScope("root\\virtualization", null);
        }

        /// <summary>
        /// Copies option.ini values into the controls and fields. Key lookups go through
        /// IniFile.ReadValueFromString on the text read in Form1_Load.
        /// </summary>
        private void _get_ini_info()
        {
            _nic = IniFile.ReadValueFromString(lines, "Interface");
            _max = IniFile.ReadValueFromString(lines, "QueueMax");
            _url_key = IniFile.ReadValueFromString(lines, "KeySysUrl");

            txtKey.Text = IniFile.ReadValueFromString(lines, "Key");
            txtLogFolder.Text = IniFile.ReadValueFromString(lines, "LogFolder");

            // LogUpdateMinute is normalised before display. Non-numeric text becomes "30", a
            // number that is not a multiple of 5 becomes "45" (for example "12" gives "45"), and a
            // multiple of 5 such as "20" is kept.
            string logupd = IniFile.ReadValueFromString(lines, "LogUpdateMinute");
            int loginterval = 30;
            if (!Int32.TryParse(logupd, out loginterval))
            {
                logupd = "30";
            }
            else
            {
                if (loginterval % 5 != 0)
                {
                    logupd = "45";
                }
            }

            cmbUpdate.Text = logupd;
            txtTriggerValue.Text = IniFile.ReadValueFromString(lines, "TriggerValue");

            // TriggerAction is stored as action:value and split at the first colon, with the value
            // trimmed. "cmd:run.bat x:y" gives "cmd" and "run.bat x:y". Text without a colon
            // leaves both parts empty.
            string trigger_action = IniFile.ReadValueFromString(lines, "TriggerAction");
            string trigger = "";
            string trigger_value = "";
            int p = trigger_action.IndexOf(":");

            if(p != -1)
            {
                trigger = trigger_action.Substring(0,p);
                trigger_value = trigger_action.Substring(p + 1).Trim();
            }

            cmbTriggerAction.Text = trigger;
            txtTrigerCommand.Text = trigger_value;

            // Both lists are stored as item indexes. Saved values must lie within each list's item
            // count: 0-3 for the VM action and 0-7 for the time.
            cmbVmAction.SelectedIndex = set_vm_action(IniFile.ReadValueFromString(lines, "TriggerVmAction"));
            cmbTime.SelectedIndex = set_vm_time(IniFile.ReadValueFromString(lines, "TriggerVmTime"));

            // A non-empty name ticks the debug box. That raises CheckedChanged, which enables
            // cmbDebugVM; an empty name leaves debug off.
            string debugvm = IniFile.ReadValueFromString(lines, "DebugVmName");
            if (!string.IsNullOrEmpty(debugvm))
            {
                cmbDebugVM.SelectedItem = debugvm;
                chkDebug.Checked = true;
            }
        }

        /// <summary>
        /// TryParse leaves 0 when the text is missing or not a number, so such a value selects the
        /// first VM action.
        /// </summary>
        private int set_vm_action(string val)
        {
            int action = 0;

            int.TryParse(val, out action);

            return action;
        }

        /// <summary>
        /// Same as set_vm_action: a missing or non-numeric value maps to index 0, the first time
        /// option.
        /// </summary>
        private int set_vm_time(string val)
        {
            int time = 0;

            int.TryParse(val, out time);

            return time;
        }

        /// <summary>
        /// Fills the mail dialog from mail.ini. The plain keys are read through
        /// IniFile.ReadValueFromFile. The body is read separately because it can span lines and
        /// sits between &lt;#body#&gt; markers.
        /// </summary>
        private void _get_ini_mail_info()
        {
            frmMail.txtHost.Text = IniFile.ReadValueFromFile(ini_file_mail, "SmtpHost");
            frmMail.txtPort.Text = IniFile.ReadValueFromFile(ini_file_mail, "SmtpPort");
            frmMail.txtTo.Text = IniFile.ReadValueFromFile(ini_file_mail, "To");
            frmMail.txtFrom.Text = IniFile.ReadValueFromFile(ini_file_mail, "From");
            frmMail.txtSubj.Text = IniFile.ReadValueFromFile(ini_file_mail, "Subject");
            frmMail.txtSmtpUser.Text = IniFile.ReadValueFromFile(ini_file_mail, "SmtpAuthUser");
            frmMail.txtSmtpPass.Text = IniFile.ReadValueFromFile(ini_file_mail, "SmtpAuthPass");
            frmMail.txtBody.Text = "";

            if (File.Exists(ini_file_mail))
            {
                using (StreamReader rd = new StreamReader(ini_file_mail))
                {
                    string body = rd.ReadToEnd();
                    // For "Body=<#body#>Hi\r\nBye<#body#>", the split yields three parts, and part
                    // 1 is the body "Hi\r\nBye". With fewer than one marker, the body stays empty.
                    string[] bodies = body.Split(new string[] { "<#body#>" }, StringSplitOptions.None);

                    if (bodies != null && bodies.Length >= 2)
                    {
                        frmMail.txtBody.Text = bodies[1].Trim();
                    }

                    rd.Close();
                }
            }
        }

        /// <summary>
        /// Before opening the folder dialog, tries to create the folder named in the text box so
        /// the dialog can start there. If creation fails (an empty path included), the dialog opens
        /// at its previous path.
        /// </summary>
        private void btnLogFolder_Click(object sender, EventArgs e)
        {
            string logFolder = txtLogFolder.Text;
            bool exist = false;

            if (!Directory.Exists(logFolder))
            {
                try
                {
                    Directory.CreateDirectory(logFolder);
                    exist = true;
                }
                catch
                {
                    exist = false;
                }
            }
            else
            {
                exist = true;
            }

            if (exist)
            {
                dlgFolder.SelectedPath = logFolder;
            }

            if (dlgFolder.ShowDialog() == DialogResult.OK)
            {
                txtLogFolder.Text = dlgFolder.SelectedPath;
            }
        }

        /// <summary>
        /// Runs a WQL query on Msvm_ComputerSystem by ElementName and returns the first match.
        /// Returns null when nothing matches or the query fails, for example when the name contains
        /// a single quote that ends the quoted string.
        /// </summary>
        private ManagementObject GetTargetComputer(string vmElementName, ManagementScope scope)
        {
            string queryString = string.Format(
                @"select * from Msvm_ComputerSystem Where ElementName = '{0}'",
                vmElementName);

            ManagementObject targetMachine = null;

            try
            {
                ObjectQuery query = new ObjectQuery(queryString);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                ManagementObjectCollection machines = searcher.Get();

                foreach (ManagementObject machine in machines)
                {
                    targetMachine = machine;
                    break;
                }
            }

            catch
            {

            }

            return targetMachine;
        }

        /// <summary>
        /// Looks up a device of the host itself by passing the machine name to GetSystemDevice as
        /// the ElementName. Any failure returns null.
        /// </summary>
        private ManagementObject GetHostSystemDevice(
            string deviceClassName,
            string deviceObjectElementName,
            ManagementScope scope)
        {
            string hostName = Environment.MachineName;
            ManagementObject device = null;

            try
            {
                device = GetSystemDevice(
            deviceClassName,
            deviceObjectElementName,
            hostName,
            scope);
            }

            catch
            {
            }

            return device;
        }

        /// <summary>
        /// Gets the target machine's device with a specified device class name and
        /// device elementName.
        /// </summary>
        /// <param name="deviceClassName">The device class name to search for.</param>
        /// <param name="deviceObjectElementName">The device object element nameto
        /// search for.</param>
        /// <param name="vmName">The name of the VM being searched on.</param>
        /// <param name="scope">The scope in which to search.</param>
        /// <returns>A ManagementObject representing the network device.</returns>
        private ManagementObject GetSystemDevice(
            string deviceClassName,
            string deviceObjectElementName,
            string vmName,
            ManagementScope scope)
        {
            // Follows the Msvm_SystemDevice association from the computer to its related objects
            // of deviceClassName, comparing ElementName without regard to case. If the computer is
            // not found, GetRelated on null throws, and the catch returns null.
            ManagementObject device = null;

            try
            {
                ManagementObject machine = GetTargetComputer(vmName, scope);

                ManagementObjectCollection devices = machine.GetRelated(
                    deviceClassName,
                    "Msvm_SystemDevice",
                    null,
                    null,
                    "PartComponent",
                    "GroupComponent",
                    false,
                    null);

                foreach (ManagementObject mdevice in devices)
                {
                    if (mdevice["ElementName"].ToString().ToLower() == deviceObjectElementName.ToLower())
                    {
                        device = mdevice;
                        break;
                    }
                }
            }

            catch { }

            return device;
        }

        /// <summary>
        /// Walks every virtual switch and port through the virtualization client after refreshing
        /// its caches, with a 15-second timeout per update. A port matches when the text from the
        /// first '{' of its peer endpoint's InstanceId occurs anywhere inside the pcap interface
        /// name, compared in lower case.
        /// </summary>
        private void GetVdsByNic(PcapInterface pint)
        {
            string namenet_full = pint.Name;
            log_write("GetVdsByNic: " + namenet_full);
            
            string switchname = "", nicname = "", vmname = "";
            string encode = "", netCard = "";
            int cnt = 0;

            // Both labels are reset before the search. lblVDS shows "Please wait..." until
            // GetVdsByNic_forWin2012_R2 writes the adapter count.
            lblSwitch.Text = lblVDS.Text = "none";

            lblVDS.Text = "Please wait...";

            Server server = Server.LocalHost;
            IHostComputerSystem hostSystem = ObjectLocator.GetHostComputerSystem(server);

            hostSystem.UpdateAssociationCache();
            hostSystem.UpdatePropertyCache();

            IVirtualSwitchManagementService vsms = ObjectLocator.GetVirtualSwitchManagementService(server);

            vsms.UpdateAssociationCache();
            vsms.UpdateExternalNetworkPorts(new TimeSpan(0, 0, 15));
            vsms.UpdateInternalEthernetPorts(new TimeSpan(0, 0, 15));
            vsms.UpdateSwitches(new TimeSpan(0, 0, 15));

            IEnumerable<IVirtualEthernetSwitch> tmpVirSwitchsVm = vsms.VirtualSwitches;

            foreach (IVirtualEthernetSwitch vSwitch in tmpVirSwitchsVm)
            {
                switchname = vSwitch.FriendlyName;

                log_write("GetVdsByNic vswitch: " + switchname);

                cnt = 0;

                vmname = "";
                netCard = "";

                IEnumerable<IVirtualEthernetSwitchPort> ports = vSwitch.SwitchPorts;
                foreach (IVirtualEthernetSwitchPort port in ports)
                {
                    // If reading the names throws, nicname and netCard keep the previous port's
                    // values for the steps below.
                    try
                    {
                        nicname = port.FriendlyName;
                        netCard = port.Name;

                        log_write("GetVdsByNic port: " + nicname + " - " + netCard);
                    }
                    catch
                    { 
                    }

                    if (nicname.ToLower() == netCard.ToLower())
                    {
                        cnt++;
                    }

                    try
                    {
                        // Reset for each port, so a port whose endpoint lookup fails, or whose id
                        // has no '{' after its first character, is compared using this placeholder
                        // rather than the previous port's id.
                        encode = "NONE-DATA";
                        ILanEndpoint lanE = port.LanEndpoint.OtherEndpoint;

                        if (lanE != null)
                        {
                            string lanstr = lanE.InstanceId;

                            log_write("GetVdsByNic ins: " + lanstr);

                            if (lanstr != null)
                            {
                                int p1 = lanstr.IndexOf('{');
                                if (p1 > 0)
                                {
                                    encode = lanstr.Substring(p1);
                                }
                            }

                        }
                    }
                    catch
                    { 

                    }

                    // On a match, the port's friendly name is parsed. For "Dev_SwitchAPort1", pt
                    // is 3, vmname is "SwitchAPort1" and n is 7, so the label shows "SwitchA" and
                    // txtInfo gets "Device name: Dev". A later matching port overwrites the label
                    // and appends another line.
                    if (namenet_full.ToLower().IndexOf(encode.ToLower()) != -1)
                    {
                        int pt = nicname.IndexOf("_");

                        if (pt != -1)
                        {
                            vmname = nicname.Substring(pt + 1).Trim();
                            int n = vmname.IndexOf("Port");
                            
                            if(n > 0)
                            {
                                lblSwitch.Text = vmname.Substring(0, n);
                                txtInfo.Text += "Device name: " + nicname.Substring(0, pt).Trim() + "\r\n";
                            }
                            else
                            {
                                lblSwitch.Text = "none";
                                txtInfo.Text += "Device name: none (not found)\r\n";

                            }
                        }
                        else
                        {
                            // A name without '_' is shown whole as the switch name, and no device
                            // line is added.
                            vmname = "VM";
                            lblSwitch.Text = nicname;
                        }

                    }

                }
            }
        }

        /// <summary>
        /// Fills the debug list with "NONE" and the name of each VM found in the host summary.
        /// Sorting is switched on after the items are added, so index 0 is the first name
        /// alphabetically, which is not necessarily "NONE".
        /// </summary>
        private void GetVdsList()
        {
            cmbDebugVM.Items.Clear();

            Server server = Server.LocalHost;
            IHostComputerSystem hostSystem = ObjectLocator.GetHostComputerSystem(server);

            hostSystem.UpdateAssociationCache();
            hostSystem.UpdatePropertyCache();

            List<SummaryInformation> summaryInfo = hostSystem.GetAllSummaryInformation(SummaryInformationRequest.Memory);
            List<IVMComputerSystem> vms = new List<IVMComputerSystem>();
            IVMComputerSystem vm;

            foreach (SummaryInformation info in summaryInfo)
            {
                vm = ObjectLocator.GetVMComputerSystem(server, info.InstanceId);

                if (vm != null)
                {
                    vms.Add(vm);
                }
            }

            cmbDebugVM.Items.Add("NONE");

            foreach (IVMComputerSystem v in vms)
            {
                cmbDebugVM.Items.Add(v.Name);
            }

            cmbDebugVM.Sorted = true;

            if (cmbDebugVM.Items.Count > 0) cmbDebugVM.SelectedIndex = 0;
        }

        /// <summary>
        /// Also fires when the selection is cleared; with no selected row it does nothing. The
        /// device is found by the name in the row's ID column.
        /// </summary>
        private void lstNic_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstNic.SelectedItems.Count > 0)
            {
                device = devices[lstNic.SelectedItems[0].SubItems[1].Text];

                txtInfo.Text = "";

                if (device.Interface.FriendlyName != null)
                {
                    txtInfo.Text = device.Interface.FriendlyName + "\r\n";
                }

                try
                {
                    if (device.Interface.MacAddress != null)
                    {
                        txtInfo.Text += "MAC: " + device.Interface.MacAddress.ToString() + "\r\n";
                    }
                }
                catch
                {
                }

                if (device.Interface.Addresses != null)
                {
                    foreach (SharpPcap.LibPcap.PcapAddress a in device.Interface.Addresses)
                    {
                        // Only addresses of the internet address type are listed. Other entries,
                        // such as hardware addresses, are skipped; the MAC is shown above them.
                        if (a.Addr.type == SharpPcap.LibPcap.Sockaddr.AddressTypes.AF_INET_AF_INET6)
                        {
                            txtInfo.Text += a.Addr.ToString() + "\r\n";
                        }
                    }
                }

                log_write("pcap.dev: " + device.Interface.Name + "-" + device.Interface.FriendlyName);

                // The order matters. GetVdsByNic sets the switch label and "Please wait...", and
                // then the PowerShell lookup overwrites lblVDS with the count of connected VM
                // adapters.
                GetVdsByNic(device.Interface);
                GetVdsByNic_forWin2012_R2(device.Interface);
            }
        }

        /// <summary>
        /// Finds the management-OS adapter (empty VMName) whose MAC equals the interface's MAC,
        /// ignoring case, then counts VM adapters on that adapter's switch. If the host adapter is
        /// on "Ext" with three VM adapters, the label shows 3. With no match, switch_name stays
        /// empty, so the count covers VM adapters whose SwitchName is empty.
        /// </summary>
        private void GetVdsByNic_forWin2012_R2(PcapInterface pint)
        {
            string nic_id_name = pint.Name;
            string mac = pint.MacAddress?.ToString() ?? "";

            if (!string.IsNullOrEmpty(mac))
            {
                // Braces are removed so the text can be compared with the MacAddress text taken
                // from PowerShell.
                mac = mac.Replace("{", "").Replace("}", "").ToString();
            }


            get_vds_list_by_network();

            string switch_name = "";

            PsVdsLan CurrNetwork = ps_vds_list.Find(v => (v.MacAddress.Equals(mac, StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(v.VMName)));

            if (CurrNetwork != null)
            {
                switch_name = CurrNetwork.SwitchName;
            }

            int cnt_nic = ps_vds_list.Count(v => ((v.SwitchName.Equals(switch_name, StringComparison.OrdinalIgnoreCase)) && (!string.IsNullOrEmpty(v.VMName))));
            lblVDS.Text = cnt_nic.ToString();
        }

        /// <summary>
        /// Runs Get-VMNetworkAdapter -All in an in-process PowerShell and keeps one PsVdsLan per
        /// non-null result. A missing or null Name, VMName, SwitchName or MacAddress becomes "".
        /// The list is cleared first so repeated selections do not pile up rows.
        /// </summary>
        private void get_vds_list_by_network()
        {
            ps_vds_list.Clear();

            using (PowerShell PowerShellInstance = PowerShell.Create())
            {
                PowerShellInstance.AddScript("Get-VMNetworkAdapter -All");

                Collection<PSObject> PSOutput = PowerShellInstance.Invoke();

                foreach (PSObject PSItem in PSOutput)
                {
                    if (PSItem != null)
                    {
                        PSPropertyInfo v1 = PSItem.Properties["Name"];
                        string name = (v1 != null) ? ((v1.Value != null) ? v1.Value.ToString() : "") : "";

                        v1 = PSItem.Properties["IsManagementOs"];
                        bool isos = (v1 != null) ? Convert.ToBoolean(v1.Value.ToString()) : false;

                        v1 = PSItem.Properties["VMName"];
                        string vmname = (v1 != null) ? ((v1.Value != null) ? v1.Value.ToString() : "") : "";

                        v1 = PSItem.Properties["SwitchName"];
                        string switchname = (v1 != null) ? ((v1.Value != null) ? v1.Value.ToString() : "") : "";

                        v1 = PSItem.Properties["MacAddress"];
                        string mac = (v1 != null) ? ((v1.Value != null) ? v1.Value.ToString() : "") : "";

                        PsVdsLan lan = new PsVdsLan(name, isos, switchname, vmname, mac);

                        ps_vds_list.Add(lan);
                    }
                }
            }
        }

        /// <summary>
        /// Requires a selected interface, then rewrites option.ini in full through
        /// IniFile.SaveValuesToFile. It writes every key _get_ini_info reads, in the same formats.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (lstNic.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select interface!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Interface=" + lstNic.SelectedItems[0].SubItems[1].Text);
            sb.AppendLine("Key=" + txtKey.Text);
            sb.AppendLine("LogFolder=" + txtLogFolder.Text);
            sb.AppendLine("LogUpdateMinute=" + cmbUpdate.Text);
            sb.AppendLine("TriggerValue=" + txtTriggerValue.Text);
            // Matches the parse in _get_ini_info. Because that parse splits only at the first
            // colon, a command containing colons comes back intact.
            sb.AppendLine("TriggerAction=" + cmbTriggerAction.Text + ":" + txtTrigerCommand.Text);
            sb.AppendLine("TriggerVmTime=" + get_vm_time());
            sb.AppendLine("TriggerVmAction=" + get_vm_action());
            sb.AppendLine("QueueMax=" + _max);
            sb.AppendLine("KeySysUrl=" + _url_key);
            // An unchecked box saves an empty name, which _get_ini_info reads as debug off.
            sb.AppendLine("DebugVmName=" + (chkDebug.Checked ? cmbDebugVM.SelectedItem.ToString() : ""));

            IniFile.SaveValuesToFile(ini_file, sb.ToString());
            Close();
        }

        /// <summary>
        /// Saves the selected list index as text, read back by set_vm_time. The initial "0" is
        /// always replaced, and -1 is saved when nothing is selected.
        /// </summary>
        private string get_vm_time()
        {
            string action = "0";
             
            action = cmbTime.SelectedIndex.ToString();

            return action;
        }

        /// <summary>
        /// Same as get_vm_time, for cmbVmAction; set_vm_action reads the value back.
        /// </summary>
        private string get_vm_action()
        {
            string action = "0";

            action = cmbVmAction.SelectedIndex.ToString();

            return action;
        }

        /// <summary>
        /// On OK, rewrites mail.ini in full. The body is wrapped in &lt;#body#&gt; markers so a
        /// multi-line body survives, and _get_ini_mail_info finds it by splitting on them.
        /// </summary>
        private void btnMailOptions_Click(object sender, EventArgs e)
        {
            if (frmMail.ShowDialog() == DialogResult.OK)
            {
                string MailTxt = "";

                MailTxt = "SmtpHost=" + frmMail.txtHost.Text + "\r\n";
                MailTxt += "SmtpPort=" + frmMail.txtPort.Text + "\r\n";
                MailTxt += "SmtpAuthUser=" + frmMail.txtSmtpUser.Text + "\r\n";
                MailTxt += "SmtpAuthPass=" + frmMail.txtSmtpPass.Text + "\r\n";
                MailTxt += "To=" + frmMail.txtTo.Text + "\r\n";
                MailTxt += "From=" + frmMail.txtFrom.Text + "\r\n";
                MailTxt += "Subject=" + frmMail.txtSubj.Text + "\r\n";
                MailTxt += "Body=<#body#>" + frmMail.txtBody.Text + "<#body#>\r\n";

                using (StreamWriter wr = new StreamWriter(ini_file_mail, false))
                {
                    wr.Write(MailTxt);
                    wr.Close();
                }
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            string tm = "";

            // Get access to the hosting computer system.
            Server server = Server.LocalHost;
            IHostComputerSystem hostSystem = ObjectLocator.GetHostComputerSystem(server);

            // Access the Virtual Switch Service resource class.
            IVirtualSwitchManagementService vsms = ObjectLocator.GetVirtualSwitchManagementService(server);

            txtInfo.Text = tm;
        }

        /// <summary>
        /// Raised on the SharpPcap capture thread. The count is raised under _lock, and the label
        /// update goes through SetText because controls belong to the UI thread.
        /// </summary>
        void device_OnPacketArrival(object sender, SharpPcap.PacketCapture e)
        {
            if (e.GetPacket() != null)
            {
                lock (_lock)
                {
                    _packets_count++;
                }

                SetText("Packets on switch: " + _packets_count.ToString());
            }

        }

        private delegate void SetTextCallback(string text);

        /// <summary>
        /// Off the UI thread, re-enters itself through Invoke, where InvokeRequired is false, and
        /// sets the label there. Invoke waits, so the capture thread blocks until the label is
        /// updated.
        /// </summary>
        private void SetText(string text)
        {
            if (lblPacketsOnSwitch.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(SetText);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                lblPacketsOnSwitch.Text = text;
            }
        }

        /// <summary>
        /// Toggles a capture on the selected interface. The designer sets Tag to "0", and a running
        /// capture sets it to 10; Convert.ToInt16 reads both the string and the int.
        /// </summary>
        private void btnCheckSwitch_Click(object sender, EventArgs e)
        {
            int status = Convert.ToInt16(btnCheckSwitch.Tag);

            if (status == 10)
            {
                btnCheckSwitch.Tag = 0;
                btnCheckSwitch.Text = "Check &switch";

                // Errors from StopCapture are ignored so the handler is still removed and the
                // device closed, returning the button to its start state.
                try
                {
                    dev_check.StopCapture();
                }
                catch
                {
                }

                dev_check.OnPacketArrival -= new SharpPcap.PacketArrivalEventHandler(device_OnPacketArrival);
                dev_check.Close();
                dev_check = null;

                lstNic.Enabled = true;
                lblPacketsOnSwitch.Text = "Packets on switch: 0";

                return;
            }

            string devname;

            if (lstNic.SelectedItems != null && lstNic.SelectedItems.Count > 0)
            {
                devname = lstNic.SelectedItems[0].SubItems[1].Text;
                // A fresh device list is searched by name without regard to case. If no row is
                // selected, nothing happens.
                devices_check = LibPcapLiveDeviceList.Instance;
                dev_check = null;

                foreach (LibPcapLiveDevice dv in devices_check)
                {
                    if (((dv.Name).ToLower() == devname.ToLower()))
                    {
                        dev_check = dv;
                        break;
                    }
                }

                if (dev_check != null)
                {
                    lock (_lock)
                    {
                        _packets_count = 0;
                    }

                    try
                    {
                        // Promiscuous mode counts every packet the interface sees, not only those
                        // addressed to it. The list is disabled while the capture runs so the
                        // interface cannot change underneath it.
                        dev_check.StopCaptureTimeout = new TimeSpan(0, 0, 1);
                        dev_check.OnPacketArrival += new SharpPcap.PacketArrivalEventHandler(device_OnPacketArrival);
                        dev_check.Open(new SharpPcap.DeviceConfiguration { Mode = SharpPcap.DeviceModes.Promiscuous, ReadTimeout = 1000 });

                        dev_check.StartCapture();

                        btnCheckSwitch.Text = "&Stop check";
                        btnCheckSwitch.Tag = 10;

                        lstNic.Enabled = false;
                    }
                    catch
                    {
                        // The Tag is only set after StartCapture succeeds, so on failure the
                        // button stays in its start state and the device is released here.
                        dev_check.OnPacketArrival -= new SharpPcap.PacketArrivalEventHandler(device_OnPacketArrival);
                        dev_check.Close();
                        lblPacketsOnSwitch.Text = "Error of capture.";
                    }

                }
                else
                {
                    lblPacketsOnSwitch.Text = "Switch not found.";
                }
            }
        }

        /// <summary>
        /// The VM list can be changed only while debugging is ticked.
        /// </summary>
        private void chkDebug_CheckedChanged(object sender, EventArgs e)
        {
            cmbDebugVM.Enabled = chkDebug.Checked;
        }

        /// <summary>
        /// Counts emulated or synthetic network adapters, across all VMs, whose NetworkAddress
        /// equals mac ignoring case; the text formats must match exactly apart from case. On any
        /// error it shows a message box and returns the count reached so far.
        /// </summary>
        private int GetVdsByMAC(string mac)
        {
            int cnt = 0;
            Server server = Server.LocalHost;
            IHostComputerSystem hostSystem = ObjectLocator.GetHostComputerSystem(server);

            hostSystem.UpdateAssociationCache();
            hostSystem.UpdatePropertyCache();

            List<SummaryInformation> summaryInfo = hostSystem.GetAllSummaryInformation(SummaryInformationRequest.Memory);
            List<IVMComputerSystem> vms = new List<IVMComputerSystem>();
            IVMComputerSystem vm;

            foreach (SummaryInformation info in summaryInfo)
            {
                vm = ObjectLocator.GetVMComputerSystem(server, info.InstanceId);

                if (vm != null)
                {
                    vms.Add(vm);
                }
            }

            IVMComputerSystemSetting setting;
            IEnumerable<IVMDeviceSetting> devs;

            try
            {
                foreach (IVMComputerSystem s in vms)
                {
                    setting = s.Setting;
                    devs = setting.GetDeviceSettings();

                    foreach (IVMDeviceSetting dev in devs)
                    {
                        if (dev.VMDeviceSettingType == VMDeviceSettingType.Ethernet || dev.VMDeviceSettingType == VMDeviceSettingType.Synthetic)
                        {
                            try
                            {
                                IVirtualizationManagementObject vmObj = ObjectLocator.GetVirtualizationManagementObject(server, dev.ManagementPath);

                                if (vmObj != null)
                                {
                                    IEthernetPortSetting pSet = vmObj as IEthernetPortSetting;
                                    if (pSet != null)
                                    {
                                        string st = (pSet.NetworkAddress != null) ? pSet.NetworkAddress : "";

                                        if (mac.Equals(st, StringComparison.OrdinalIgnoreCase))
                                        {
                                            cnt++;
                                        }
                                    }

                                }
                            }
                            catch (Exception ex1)
                            {
                                throw ex1;
                            }
                        }
                    }
                } 
            }
            catch (Exception ex)
            {
                MessageBox.Show("Count vds: " + ex.ToString(), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            

            return cnt;
        }

        /// <summary>
        /// Returns one VdsLan per VM adapter of either network type whose port has a connected peer
        /// endpoint: the VM name plus the text after the first ':' of the peer InstanceId, so "A:B"
        /// gives "B". Adapters without a device, endpoint or peer, or whose id has no ':' after its
        /// first character, are skipped.
        /// </summary>
        public List<VdsLan> GetVdsConnection()
        {
            List<VdsLan> out_vds_list = new List<VdsLan>();

            Server server = Server.LocalHost;
            IHostComputerSystem hostSystem = ObjectLocator.GetHostComputerSystem(server);

            hostSystem.UpdateAssociationCache();
            hostSystem.UpdatePropertyCache();

            List<SummaryInformation> summaryInfo = hostSystem.GetAllSummaryInformation(SummaryInformationRequest.Memory);
            List<IVMComputerSystem> vms = new List<IVMComputerSystem>();
            IVMComputerSystem vm;

            foreach (SummaryInformation info in summaryInfo)
            {
                vm = ObjectLocator.GetVMComputerSystem(server, info.InstanceId);

                if (vm != null)
                {
                    vms.Add(vm);
                    log_write("GetVdsConnection: " + vm.Name);
                }
            }

            IVMComputerSystemSetting setting;
            IEnumerable<IVMDeviceSetting> devs;

            foreach (IVMComputerSystem s in vms)
            {
                setting = s.Setting;
                devs = setting.GetDeviceSettings();


                foreach (IVMDeviceSetting dev in devs)
                {
                    if (dev.VMDeviceSettingType == VMDeviceSettingType.Synthetic || dev.VMDeviceSettingType == VMDeviceSettingType.Ethernet)
                    {
                        IEthernetPortSetting pSetting = dev as IEthernetPortSetting;
                        if (pSetting != null)
                        {
                            IEthernetPort port = pSetting.EthernetDevice;
                            if (port != null)
                            {
                                ILanEndpoint lanE = port.LanEndpoint;
                                if (lanE != null)
                                {
                                    ILanEndpoint endP = lanE.OtherEndpoint;
                                    if (endP != null)
                                    {
                                        string lanstr = endP.InstanceId;
                                        int p1 = lanstr.IndexOf(':');
                                        if (p1 > 0)
                                        {
                                            lanstr = lanstr.Substring(p1 + 1);
                                            out_vds_list.Add(new VdsLan(s.Name, lanstr));

                                            log_write("GetVdsConnection lan: " + lanstr);
                                        }
                                    }

                                }
                            }
                        }
                    }

                }
            }

            return out_vds_list;

        }

        protected override void Dispose(bool disposing)
        {
            // A running switch check is stopped as Stop check does, so no packet reaches the
            // disposed form.
            if (disposing && Convert.ToInt16(btnCheckSwitch.Tag) == 10)
            {
                btnCheckSwitch_Click(this, EventArgs.Empty);
            }
            // Releases the image list and any other components owned by the container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls and wires their event handlers. The item order of
        /// cmbVmAction and cmbTime defines the indexes saved as TriggerVmAction and TriggerVmTime,
        /// so reordering those items changes what existing option.ini values mean.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            this.label1 = new System.Windows.Forms.Label();
            this.lstNic = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.imgNic = new System.Windows.Forms.ImageList(this.components);
            this.txtInfo = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtKey = new System.Windows.Forms.TextBox();
            this.txtLogFolder = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.cmbUpdate = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnLogFolder = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.cmbVmAction = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.cmbTime = new System.Windows.Forms.ComboBox();
            this.label10 = new System.Windows.Forms.Label();
            this.btnMailOptions = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.txtTrigerCommand = new System.Windows.Forms.TextBox();
            this.cmbTriggerAction = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.txtTriggerValue = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.dlgFolder = new System.Windows.Forms.FolderBrowserDialog();
            this.label9 = new System.Windows.Forms.Label();
            this.lblSwitch = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.lblVDS = new System.Windows.Forms.Label();
            this.btnCheckSwitch = new System.Windows.Forms.Button();
            this.lblPacketsOnSwitch = new System.Windows.Forms.Label();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.cmbDebugVM = new System.Windows.Forms.ComboBox();
            this.chkDebug = new System.Windows.Forms.CheckBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label1.Location = new System.Drawing.Point(6, 6);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Interface";
            // 
            // lstNic
            // 
            this.lstNic.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.lstNic.LargeImageList = this.imgNic;
            this.lstNic.Location = new System.Drawing.Point(70, 6);
            this.lstNic.MultiSelect = false;
            this.lstNic.Name = "lstNic";
            this.lstNic.Size = new System.Drawing.Size(716, 97);
            this.lstNic.SmallImageList = this.imgNic;
            this.lstNic.TabIndex = 2;
            this.lstNic.UseCompatibleStateImageBehavior = false;
            this.lstNic.View = System.Windows.Forms.View.Details;
            this.lstNic.SelectedIndexChanged += new System.EventHandler(this.lstNic_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Name";
            this.columnHeader1.Width = 350;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "ID";
            this.columnHeader2.Width = 324;
            // 
            // imgNic
            // 
            this.imgNic.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgNic.ImageStream")));
            this.imgNic.TransparentColor = System.Drawing.Color.Transparent;
            this.imgNic.Images.SetKeyName(0, "fav.gif");
            this.imgNic.Images.SetKeyName(1, "ethernet_card_16.png");
            this.imgNic.Images.SetKeyName(2, "ethernet_card_24.png");
            // 
            // txtInfo
            // 
            this.txtInfo.Location = new System.Drawing.Point(356, 109);
            this.txtInfo.Multiline = true;
            this.txtInfo.Name = "txtInfo";
            this.txtInfo.ReadOnly = true;
            this.txtInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtInfo.Size = new System.Drawing.Size(430, 122);
            this.txtInfo.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label2.Location = new System.Drawing.Point(36, 237);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(28, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Key";
            // 
            // txtKey
            // 
            this.txtKey.Location = new System.Drawing.Point(70, 237);
            this.txtKey.Name = "txtKey";
            this.txtKey.Size = new System.Drawing.Size(698, 20);
            this.txtKey.TabIndex = 5;
            // 
            // txtLogFolder
            // 
            this.txtLogFolder.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.txtLogFolder.Location = new System.Drawing.Point(54, 20);
            this.txtLogFolder.Name = "txtLogFolder";
            this.txtLogFolder.Size = new System.Drawing.Size(393, 20);
            this.txtLogFolder.TabIndex = 7;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label4.Location = new System.Drawing.Point(502, 23);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(42, 13);
            this.label4.TabIndex = 8;
            this.label4.Text = "Update";
            // 
            // cmbUpdate
            // 
            this.cmbUpdate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbUpdate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.cmbUpdate.FormattingEnabled = true;
            this.cmbUpdate.Items.AddRange(new object[] {
            "5",
            "10",
            "15",
            "20",
            "25",
            "30",
            "35",
            "40",
            "45",
            "50",
            "55",
            "60"});
            this.cmbUpdate.Location = new System.Drawing.Point(550, 20);
            this.cmbUpdate.Name = "cmbUpdate";
            this.cmbUpdate.Size = new System.Drawing.Size(93, 21);
            this.cmbUpdate.TabIndex = 9;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnLogFolder);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.cmbUpdate);
            this.groupBox1.Controls.Add(this.txtLogFolder);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox1.Location = new System.Drawing.Point(70, 263);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(716, 53);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = " Log ";
            // 
            // btnLogFolder
            // 
            this.btnLogFolder.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.btnLogFolder.Location = new System.Drawing.Point(453, 17);
            this.btnLogFolder.Name = "btnLogFolder";
            this.btnLogFolder.Size = new System.Drawing.Size(33, 23);
            this.btnLogFolder.TabIndex = 11;
            this.btnLogFolder.Text = "...";
            this.btnLogFolder.UseVisualStyleBackColor = true;
            this.btnLogFolder.Click += new System.EventHandler(this.btnLogFolder_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label3.Location = new System.Drawing.Point(649, 23);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(43, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "minutes";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label5.Location = new System.Drawing.Point(12, 20);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(36, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Folder";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.cmbVmAction);
            this.groupBox2.Controls.Add(this.label12);
            this.groupBox2.Controls.Add(this.cmbTime);
            this.groupBox2.Controls.Add(this.label10);
            this.groupBox2.Controls.Add(this.btnMailOptions);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.txtTrigerCommand);
            this.groupBox2.Controls.Add(this.cmbTriggerAction);
            this.groupBox2.Controls.Add(this.label8);
            this.groupBox2.Controls.Add(this.txtTriggerValue);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox2.Location = new System.Drawing.Point(70, 323);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(716, 150);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Trigger";
            // 
            // cmbVmAction
            // 
            this.cmbVmAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbVmAction.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.081633F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.cmbVmAction.FormattingEnabled = true;
            this.cmbVmAction.Items.AddRange(new object[] {
            "do nothing with the virt. machine",
            "turn off the virt. machine",
            "shut down the virt. machine",
            "pause the virt. machine"});
            this.cmbVmAction.Location = new System.Drawing.Point(67, 117);
            this.cmbVmAction.Name = "cmbVmAction";
            this.cmbVmAction.Size = new System.Drawing.Size(259, 21);
            this.cmbVmAction.TabIndex = 12;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.081633F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label12.Location = new System.Drawing.Point(6, 120);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(55, 13);
            this.label12.TabIndex = 11;
            this.label12.Text = "VM action";
            // 
            // cmbTime
            // 
            this.cmbTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.081633F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.cmbTime.FormattingEnabled = true;
            this.cmbTime.Items.AddRange(new object[] {
            "once a day",
            "with each log update",
            "every 2 hours",
            "every 4 hours",
            "every 6 hours",
            "every 8 hours",
            "every 10 hours",
            "every 12 hours"});
            this.cmbTime.Location = new System.Drawing.Point(67, 90);
            this.cmbTime.Name = "cmbTime";
            this.cmbTime.Size = new System.Drawing.Size(259, 21);
            this.cmbTime.TabIndex = 10;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.081633F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label10.Location = new System.Drawing.Point(22, 90);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(30, 13);
            this.label10.TabIndex = 9;
            this.label10.Text = "Time";
            // 
            // btnMailOptions
            // 
            this.btnMailOptions.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.btnMailOptions.Location = new System.Drawing.Point(194, 56);
            this.btnMailOptions.Name = "btnMailOptions";
            this.btnMailOptions.Size = new System.Drawing.Size(75, 23);
            this.btnMailOptions.TabIndex = 8;
            this.btnMailOptions.Text = "Options...";
            this.btnMailOptions.UseVisualStyleBackColor = true;
            this.btnMailOptions.Visible = false;
            this.btnMailOptions.Click += new System.EventHandler(this.btnMailOptions_Click);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label7.Location = new System.Drawing.Point(191, 28);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(52, 13);
            this.label7.TabIndex = 7;
            this.label7.Text = "gigabytes";
            // 
            // txtTrigerCommand
            // 
            this.txtTrigerCommand.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.txtTrigerCommand.Location = new System.Drawing.Point(194, 58);
            this.txtTrigerCommand.Name = "txtTrigerCommand";
            this.txtTrigerCommand.Size = new System.Drawing.Size(504, 20);
            this.txtTrigerCommand.TabIndex = 6;
            // 
            // cmbTriggerAction
            // 
            this.cmbTriggerAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbTriggerAction.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.cmbTriggerAction.FormattingEnabled = true;
            this.cmbTriggerAction.Items.AddRange(new object[] {
            "url",
            "cmd",
            "mail"});
            this.cmbTriggerAction.Location = new System.Drawing.Point(67, 58);
            this.cmbTriggerAction.Name = "cmbTriggerAction";
            this.cmbTriggerAction.Size = new System.Drawing.Size(121, 21);
            this.cmbTriggerAction.TabIndex = 4;
            this.cmbTriggerAction.SelectedIndexChanged += new System.EventHandler(this.cmbTriggerAction_SelectedIndexChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label8.Location = new System.Drawing.Point(14, 58);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(37, 13);
            this.label8.TabIndex = 3;
            this.label8.Text = "Action";
            // 
            // txtTriggerValue
            // 
            this.txtTriggerValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.txtTriggerValue.Location = new System.Drawing.Point(67, 25);
            this.txtTriggerValue.Name = "txtTriggerValue";
            this.txtTriggerValue.Size = new System.Drawing.Size(121, 20);
            this.txtTriggerValue.TabIndex = 1;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label6.Location = new System.Drawing.Point(18, 28);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(34, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "Value";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(312, 538);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 24);
            this.btnOK.TabIndex = 12;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(408, 538);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 24);
            this.btnCancel.TabIndex = 13;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label9.Location = new System.Drawing.Point(67, 112);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(83, 13);
            this.label9.TabIndex = 15;
            this.label9.Text = "Virtual switch";
            // 
            // lblSwitch
            // 
            this.lblSwitch.Location = new System.Drawing.Point(67, 136);
            this.lblSwitch.Name = "lblSwitch";
            this.lblSwitch.Size = new System.Drawing.Size(237, 37);
            this.lblSwitch.TabIndex = 16;
            this.lblSwitch.Text = " ";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.label11.Location = new System.Drawing.Point(67, 173);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(172, 13);
            this.label11.TabIndex = 17;
            this.label11.Text = "Connected nic to VM (online)";
            // 
            // lblVDS
            // 
            this.lblVDS.AutoSize = true;
            this.lblVDS.Location = new System.Drawing.Point(248, 173);
            this.lblVDS.Name = "lblVDS";
            this.lblVDS.Size = new System.Drawing.Size(10, 13);
            this.lblVDS.TabIndex = 18;
            this.lblVDS.Text = " ";
            // 
            // btnCheckSwitch
            // 
            this.btnCheckSwitch.Location = new System.Drawing.Point(70, 199);
            this.btnCheckSwitch.Name = "btnCheckSwitch";
            this.btnCheckSwitch.Size = new System.Drawing.Size(94, 23);
            this.btnCheckSwitch.TabIndex = 19;
            this.btnCheckSwitch.Tag = "0";
            this.btnCheckSwitch.Text = "Check &switch";
            this.btnCheckSwitch.UseVisualStyleBackColor = true;
            this.btnCheckSwitch.Click += new System.EventHandler(this.btnCheckSwitch_Click);
            // 
            // lblPacketsOnSwitch
            // 
            this.lblPacketsOnSwitch.AutoSize = true;
            this.lblPacketsOnSwitch.Location = new System.Drawing.Point(180, 204);
            this.lblPacketsOnSwitch.Name = "lblPacketsOnSwitch";
            this.lblPacketsOnSwitch.Size = new System.Drawing.Size(106, 13);
            this.lblPacketsOnSwitch.TabIndex = 20;
            this.lblPacketsOnSwitch.Text = "Packets on switch: 0";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.cmbDebugVM);
            this.groupBox3.Controls.Add(this.chkDebug);
            this.groupBox3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.081633F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.groupBox3.Location = new System.Drawing.Point(70, 480);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(716, 52);
            this.groupBox3.TabIndex = 21;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Debug";
            // 
            // cmbDebugVM
            // 
            this.cmbDebugVM.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDebugVM.Enabled = false;
            this.cmbDebugVM.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.081633F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.cmbDebugVM.FormattingEnabled = true;
            this.cmbDebugVM.Location = new System.Drawing.Point(113, 20);
            this.cmbDebugVM.Name = "cmbDebugVM";
            this.cmbDebugVM.Size = new System.Drawing.Size(584, 21);
            this.cmbDebugVM.TabIndex = 1;
            // 
            // chkDebug
            // 
            this.chkDebug.AutoSize = true;
            this.chkDebug.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.081633F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.chkDebug.Location = new System.Drawing.Point(15, 22);
            this.chkDebug.Name = "chkDebug";
            this.chkDebug.Size = new System.Drawing.Size(92, 17);
            this.chkDebug.TabIndex = 0;
            this.chkDebug.Text = "Debug for VM";
            this.chkDebug.UseVisualStyleBackColor = true;
            this.chkDebug.CheckedChanged += new System.EventHandler(this.chkDebug_CheckedChanged);
            // 
            // FrmMain
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(792, 568);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.lblPacketsOnSwitch);
            this.Controls.Add(this.btnCheckSwitch);
            this.Controls.Add(this.lblVDS);
            this.Controls.Add(this.label11);
            this.Controls.Add(this.lblSwitch);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.txtKey);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.txtInfo);
            this.Controls.Add(this.lstNic);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "FrmMain";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BwHyperV: Configuration";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
