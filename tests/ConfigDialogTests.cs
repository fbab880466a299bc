/*
 * Drives the configuration form through its private controls inside a Windows Forms message loop,
 * and checks what it reads from option.ini and mail.ini and what it writes back. Each test gets a
 * new form, a temporary work folder and a veth pair whose host end is named d{tx0}. The
 * constructor builds these through CaptureServiceTests.Sh, and Dispose removes them. Controls are
 * reached by reflection on private fields. Modal dialogs are answered by a timer that is armed
 * before the click that opens them, because that click blocks until the dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ConfigBwH;
using Xunit;

/// <summary>
/// The dialog as Program opens it, under Xvfb, beside option.ini and mail.ini, on a device made
/// for it whose name holds the id the Hyper-V stand-in gives host adapter tx0. Needs root.
/// </summary>
public class ConfigDialogTests : IDisposable
{
    /// <summary>
    /// Both ini files sit in the test binaries' folder and are shared by every test in the class,
    /// so each constructor overwrites them.
    /// </summary>
    private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string OptionIni = Path.Combine(Base, "option.ini");
    private static readonly string MailIni = Path.Combine(Base, "mail.ini");
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so every test instance gets its own
    /// folder. The folder serves as LogFolder and is deleted recursively in Dispose.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), "dialog-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The field initializer builds the form before the constructor body writes the ini files, so
    /// the values the tests assert are the ones present when the form is shown.
    /// </summary>
    private readonly FrmMain form = new FrmMain();

    public ConfigDialogTests()
    {
        Directory.CreateDirectory(work);
        CaptureServiceTests.WriteHost("");
        CaptureServiceTests.Sh("ip link add d{tx0} type veth peer name dp && ip netns add bwdlg && ip link set dp netns bwdlg"
            + " && ip link set d{tx0} address 00:15:5d:00:00:10 && ip addr add 10.211.0.1/24 dev d{tx0} && ip link set d{tx0} up"
            + " && ip netns exec bwdlg ip addr add 10.211.0.2/24 dev dp && ip netns exec bwdlg ip link set dp up");
        // The programs take the device list SharpPcap keeps, made before this device existed.
        SharpPcap.LibPcap.LibPcapLiveDeviceList.Instance.Refresh();
        // The file is written with CRLF endings, and the url: prefix on TriggerAction is expected
        // to be split off into the command box.
        File.WriteAllText(OptionIni, "Interface=d{tx0}\r\nKey=K-1\r\nLogFolder=" + work + "\r\nLogUpdateMinute=20\r\nTriggerValue=5\r\n"
            + "TriggerAction=url:http://localhost/q\r\nTriggerVmTime=2\r\nTriggerVmAction=1\r\nQueueMax=777\r\nKeySysUrl=http://k\r\nDebugVmName=vm2\r\n");
        // The body sits between <#body#> markers, and the form is expected to show only the text
        // between them.
        File.WriteAllText(MailIni, "SmtpHost=localhost\r\nSmtpPort=25\r\nTo=a@example.com\r\nBody=<#body#>Hi<#body#>\r\n");
    }

    public void Dispose()
    {
        // The form is disposed first, then the devices are removed. Deleting one veth end also
        // removes its peer. The ; lets the namespace deletion run even if the link deletion fails.
        form.Dispose();
        CaptureServiceTests.Sh("ip link del d{tx0}; ip netns del bwdlg");
        Directory.Delete(work, true);
    }

    private T Get<T>(string name)
    {
        return Get<T>(form, name);
    }

    /// <summary>
    /// If no private instance field has this name, GetField returns null and GetValue throws. A
    /// field of another type fails the cast. This overload serves a second FrmMain besides the
    /// shared one.
    /// </summary>
    private static T Get<T>(FrmMain target, string name)
    {
        return (T)typeof(FrmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    private void Open()
    {
        // Show raises Load. DoEvents then drains the queued messages, so load and selection
        // handlers have run before any assertion.
        form.Show();
        Application.DoEvents();
    }

    /// <summary>
    /// Hands the next modal dialog to handle, from the dialog's own message loop.
    /// </summary>
    private static void WhenModal(Action<Form> handle)
    {
        // A Forms timer ticks on the UI thread, so it still fires inside the nested loop that a
        // modal dialog or message box runs. It polls every 200 ms and stops at the first visible
        // modal form, so handle runs once. If no modal form appears, the timer keeps running.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 200;
        timer.Tick += (sender, e) =>
        {
            Form modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
            if (modal != null)
            {
                timer.Stop();
                handle(modal);
            }
        };
        timer.Start();
    }

    /// <summary>
    /// The text of a message box, as Mono's message box form holds it.
    /// </summary>
    private static string MessageText(Form box)
    {
        // The text is read from the private msgbox_text field. If the field is absent, GetValue is
        // called on null and throws.
        return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
    }

    private void Select(string device)
    {
        ListView list = Get<ListView>("lstNic");
        foreach (ListViewItem item in list.Items)
        {
            // Every item is set, so only the item whose second column matches stays selected. If
            // no item matches, nothing is selected.
            item.Selected = item.SubItems[1].Text == device;
        }
        Application.DoEvents();
    }

    [Fact]
    public void Open_ShowsTheSavedDeviceItsSwitchAndVmCount()
    {
        Open();

        Assert.Equal("d{tx0}", Get<ListView>("lstNic").SelectedItems[0].SubItems[1].Text);
        string info = Get<TextBox>("txtInfo").Text;
        // The address given to d{tx0} in the constructor is expected here as uppercase hex with no
        // separators.
        Assert.Contains("MAC: 00155D000010", info);
        Assert.Contains("10.211.0.1", info);
        Assert.Contains("Device name: tx0", info);
        Assert.Equal("External", Get<Label>("lblSwitch").Text);
        // Two matches the two VM adapters that GetVdsConnection returns in the last test.
        Assert.Equal("2", Get<Label>("lblVDS").Text);
        Assert.Equal(new object[] { "NONE", "vm1", "vm2" }, Get<ComboBox>("cmbDebugVM").Items.Cast<object>());
        // The list holds NONE followed by the VM names, and vm2 is preselected from DebugVmName.
        Assert.Equal("vm2", Get<ComboBox>("cmbDebugVM").SelectedItem);
        Assert.Equal("http://localhost/q", Get<TextBox>("txtTrigerCommand").Text);
    }

    [Fact]
    public void Open_WithoutOptionIni_SaysSoAndCloses()
    {
        File.Delete(OptionIni);
        string message = null;
        // The timer must be armed before Open, because the message box appears during Show and
        // blocks it.
        WhenModal(box => { message = MessageText(box); box.Close(); });

        Open();

        Assert.Equal("INI file not found.", message);
        Assert.False(form.Visible);
    }

    [Fact]
    public void OtherDevice_RefreshesTheInfoSwitchAndCount()
    {
        Open();

        Select("lo");

        Assert.Contains("127.0.0.1", Get<TextBox>("txtInfo").Text);
        Assert.DoesNotContain("00155D000010", Get<TextBox>("txtInfo").Text);
        // The loopback device carries no switch, so the label reads none and the count reads 0.
        Assert.Equal("none", Get<Label>("lblSwitch").Text);
        Assert.Equal("0", Get<Label>("lblVDS").Text);

        // A device without a MAC is shown as well.
        Select("any");

        Assert.Equal("any", Get<ListView>("lstNic").SelectedItems[0].SubItems[1].Text);
        Assert.DoesNotContain("127.0.0.1", Get<TextBox>("txtInfo").Text);
        Assert.Equal("none", Get<Label>("lblSwitch").Text);
        Assert.Equal("0", Get<Label>("lblVDS").Text);
    }

    [Fact]
    public void TriggerAction_MailShowsOptions_UrlAndCmdTheCommand()
    {
        Open();
        ComboBox action = Get<ComboBox>("cmbTriggerAction");

        // Setting Text runs the change handler synchronously, so the visibility switches at once
        // without DoEvents.
        action.Text = "mail";
        Assert.True(Get<Button>("btnMailOptions").Visible);
        Assert.False(Get<TextBox>("txtTrigerCommand").Visible);
        action.Text = "cmd";
        Assert.False(Get<Button>("btnMailOptions").Visible);
        Assert.True(Get<TextBox>("txtTrigerCommand").Visible);
    }

    [Fact]
    public void MailOptions_OkRewritesMailIni_CancelWritesNothing()
    {
        Open();
        Get<ComboBox>("cmbTriggerAction").Text = "mail";
        // The mail dialog already holds the mail.ini values after Open.
        FrmMail mail = Get<FrmMail>("frmMail");
        Assert.Equal("a@example.com", mail.txtTo.Text);
        Assert.Equal("Hi", mail.txtBody.Text);

        // Setting DialogResult on the modal form closes it and ends PerformClick's blocking call.
        WhenModal(dialog => { mail.txtSubj.Text = "Quota"; mail.txtBody.Text = "Line 1\r\nLine 2"; dialog.DialogResult = DialogResult.OK; });
        Get<Button>("btnMailOptions").PerformClick();

        string written = File.ReadAllText(MailIni);
        // The rewrite emits every key in a fixed order, including the empty SmtpAuthUser,
        // SmtpAuthPass and From that the input lacked. It uses CRLF endings and keeps the body's
        // line break between the markers.
        Assert.Equal("SmtpHost=localhost\r\nSmtpPort=25\r\nSmtpAuthUser=\r\nSmtpAuthPass=\r\nTo=a@example.com\r\nFrom=\r\nSubject=Quota\r\n"
            + "Body=<#body#>Line 1\r\nLine 2<#body#>\r\n", written);

        WhenModal(dialog => { mail.txtSubj.Text = "Other"; dialog.DialogResult = DialogResult.Cancel; });
        Get<Button>("btnMailOptions").PerformClick();
        // Cancel leaves the file byte for byte the same, even though the subject was edited.
        Assert.Equal(written, File.ReadAllText(MailIni));
    }

    [Fact]
    public void LogFolder_DialogFillsTheFolderBox()
    {
        Open();
        string folder = Path.Combine(work, "logs");
        Get<TextBox>("txtLogFolder").Text = folder;

        // The dialog is accepted without choosing anything. The typed path, which did not exist
        // yet, is expected to exist afterwards and to stay in the box.
        WhenModal(dialog => dialog.DialogResult = DialogResult.OK);
        Get<Button>("btnLogFolder").PerformClick();

        Assert.True(Directory.Exists(folder));
        Assert.Equal(folder, Get<TextBox>("txtLogFolder").Text);
    }

    [Fact]
    public void CheckSwitch_CountsPacketsUntilStopped()
    {
        Open();
        Button check = Get<Button>("btnCheckSwitch");
        Label packets = Get<Label>("lblPacketsOnSwitch");

        check.PerformClick();
        // While capturing, the button offers Stop, and the device list is locked so the device
        // cannot change mid-count.
        Assert.Equal("&Stop check", check.Text);
        Assert.False(Get<ListView>("lstNic").Enabled);
        CaptureServiceTests.Sh("ip netns exec bwdlg python3 -c 'import socket\ns=socket.socket(socket.AF_INET,socket.SOCK_DGRAM)\nfor i in range(5): s.sendto(bytes(10),(\\\"10.211.0.1\\\",9))'");
        // Polls for up to 50 × 100 ms, about 5 s, pumping messages so the label can update.
        for (int i = 0; i < 50 && packets.Text == "Packets on switch: 0"; i++)
        {
            Thread.Sleep(100);
            Application.DoEvents();
        }
        // Any positive count passes, since the expected value is only that packets arrived.
        Assert.Matches(@"^Packets on switch: [1-9]\d*$", packets.Text);

        check.PerformClick();
        Assert.Equal("Check &switch", check.Text);
        Assert.Equal("Packets on switch: 0", packets.Text);
        Assert.True(Get<ListView>("lstNic").Enabled);
    }

    [Fact]
    public void DebugCheckbox_EnablesTheVmList()
    {
        // Emptying DebugVmName makes the form open with the VM list disabled.
        File.WriteAllText(OptionIni, File.ReadAllText(OptionIni).Replace("DebugVmName=vm2", "DebugVmName="));
        Open();
        Assert.False(Get<ComboBox>("cmbDebugVM").Enabled);

        Get<CheckBox>("chkDebug").Checked = true;

        Assert.True(Get<ComboBox>("cmbDebugVM").Enabled);
    }

    [Fact]
    public void Ok_WritesEveryKey_WithoutADeviceWarnsAndWritesNothing()
    {
        Open();
        Get<ComboBox>("cmbTriggerAction").Text = "cmd";
        Get<TextBox>("txtTrigerCommand").Text = "/bin/true";
        Get<ComboBox>("cmbDebugVM").SelectedItem = "vm1";

        Get<Button>("btnOK").PerformClick();

        // The rewrite keeps the key order but ends lines with LF and adds an empty last line,
        // unlike the CRLF input. The trigger is stored as cmd: plus the command.
        Assert.Equal("Interface=d{tx0}\nKey=K-1\nLogFolder=" + work + "\nLogUpdateMinute=20\nTriggerValue=5\nTriggerAction=cmd:/bin/true\n"
            + "TriggerVmTime=2\nTriggerVmAction=1\nQueueMax=777\nKeySysUrl=http://k\nDebugVmName=vm1\n\n", File.ReadAllText(OptionIni));
        Assert.False(form.Visible);

        // A second form opens the file the first one wrote. Once every item is deselected, OK must
        // warn, keep the form open and leave the file untouched.
        FrmMain again = new FrmMain();
        again.Show();
        Application.DoEvents();
        foreach (ListViewItem item in Get<ListView>(again, "lstNic").Items)
        {
            item.Selected = false;
        }
        string message = null;
        WhenModal(box => { message = MessageText(box); box.Close(); });
        Get<Button>(again, "btnOK").PerformClick();

        Assert.Equal("Please select interface!", message);
        Assert.True(again.Visible);
        again.Dispose();
        Assert.Contains("DebugVmName=vm1", File.ReadAllText(OptionIni));
    }

    [Fact]
    public void Cancel_ClosesWithoutWriting()
    {
        string before = File.ReadAllText(OptionIni);
        Open();
        Get<TextBox>("txtKey").Text = "changed";

        Get<Button>("btnCancel").PerformClick();

        Assert.False(form.Visible);
        Assert.Equal(before, File.ReadAllText(OptionIni));
    }

    [Fact]
    public void GetVdsConnection_GivesOnePairPerVmAdapter()
    {
        Open();

        var pairs = form.GetVdsConnection().Select(p => p.VMName + "=" + p.EndpointId);

        // Each VM adapter gives its name and an endpoint id of the switch name, a backslash and
        // its MAC, in VM order.
        Assert.Equal(new[] { "vm1=External\\00155D000001", "vm2=External\\00155D000002" }, pairs);
    }
}
