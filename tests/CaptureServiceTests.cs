/*
 * Integration tests for the capture service and its parts, run on Linux against a veth pair and
 * the hyperv.txt data file that the stubs read. Some tests run the whole service through
 * StartCapture2 and StopCapture2 while Python in the namespace sends UDP. Others drive a
 * PacketCaptureProcessor directly with hand-built frames through Feed, or set the service's
 * private statics and call its private methods by reflection. The log file, settings file,
 * hyperv.txt and service statics are shared, which relies on xUnit running the tests of one class
 * one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ProtocolType = PacketDotNet.ProtocolType;
using System.Reflection;
using System.Threading;
using PacketDotNet;
using SharpPcap;
using Xunit;

/// <summary>
/// The capture service as its Main joins it, on a veth pair whose far end, in a network namespace
/// of its own, has vm1's MAC. Names are the digits StringTable gives (see README). Needs root.
/// </summary>
public class CaptureServiceTests : IDisposable
{
    private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string LogFile = Path.Combine(Base, "1247165453");
    /// <summary>
    /// A fresh folder for each test, since xUnit makes one instance per test, so no report file
    /// carries over between tests.
    /// </summary>
    private readonly string work = Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The report path the tests expect: the work/r prefix that Settings hands over, followed by
    /// fixed digits.
    /// </summary>
    private string ReportFile { get { return Path.Combine(work, "r1247162773124716278812471649511247164928"); } }

    public CaptureServiceTests()
    {
        Directory.CreateDirectory(work);
        // Removing the old log lets each test assert only on lines it caused.
        File.Delete(LogFile);
        // Resets hyperv.txt to the base host: one switch, the host's tx0 adapter, and vm1 and vm2
        // running with one adapter each.
        WriteHost("");
        Sh("ip link add 1247164106t0 type veth peer name t0p && ip netns add bwtest && ip link set t0p netns bwtest"
            + " && ip netns exec bwtest ip link set t0p address 00:15:5d:00:00:01"
            + " && ip addr add 10.210.0.1/24 dev 1247164106t0 && ip link set 1247164106t0 up"
            + " && ip netns exec bwtest ip addr add 10.210.0.2/24 dev t0p && ip netns exec bwtest ip link set t0p up");
        // The programs take the device list SharpPcap keeps, made before this device existed.
        SharpPcap.LibPcap.LibPcapLiveDeviceList.Instance.Refresh();
    }

    public void Dispose()
    {
        // Deleting one veth end deletes its peer too. The ';' makes the namespace delete run even
        // if the link delete fails.
        Sh("ip link del 1247164106t0; ip netns del bwtest");
        // The settings file and the quota script sit in the shared Base folder, so they are
        // removed after every test.
        File.Delete(Path.Combine(Base, "1247165691"));
        File.Delete(Path.Combine(Base, "1247163977"));
        Directory.Delete(work, true);
    }

    internal static void Sh(string command)
    {
        // The command goes inside double quotes for sh -c, so callers must escape any double
        // quotes of their own, as SendFromVm1 does.
        using (Process process = Process.Start("/bin/sh", "-c \"" + command + "\""))
        {
            process.WaitForExit();
        }
    }

    internal static void WriteHost(string more)
    {
        // Each line is one HostData entry; more appends entries, as HostRefresh does to add vm3.
        File.WriteAllText(Path.Combine(Base, "hyperv.txt"), "switch;External\nhost;tx0;00155D000010;External\nvm;vm1;Running\n"
            + "nic;vm1;Network Adapter;00155D000001;External\nvm;vm2;Running\nnic;vm2;Network Adapter;00155D000002;External\n" + more);
    }

    private static string Host()
    {
        return File.ReadAllText(Path.Combine(Base, "hyperv.txt"));
    }

    private void Settings(params string[] lines)
    {
        // Overwrites the settings file. The first key is set to the work/r prefix, then the given
        // key=value lines follow, each ended by CRLF.
        File.WriteAllText(Path.Combine(Base, "1247165691"), "1247164122=" + Path.Combine(work, "r") + "\r\n" + string.Join("\r\n", lines) + "\r\n");
    }

    private static void SendFromVm1(int count)
    {
        Sh("ip netns exec bwtest python3 -c 'import socket\ns=socket.socket(socket.AF_INET,socket.SOCK_DGRAM)\nfor i in range("
            + count + "): s.sendto(bytes(100),(\\\"10.210.0.1\\\",9))'");
    }

    private static void WaitFor(Func<bool> done)
    {
        // Polls every 100 ms up to 100 times, about 10 seconds. It never fails by itself; the
        // asserts that follow decide.
        for (int i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(100);
        }
    }

    private static object Field(Type type, object target, string name)
    {
        // Reads a private field, static when target is null. GetField returns null for a missing
        // name, so a renamed field fails here with a NullReferenceException.
        return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(target);
    }

    private static void SetField(string name, object value)
    {
        typeof(PacketCaptureService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
    }

    private static object Call(string name, params object[] arguments)
    {
        // Any exception from the invoked method arrives wrapped in a TargetInvocationException.
        return typeof(PacketCaptureService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
    }

    internal static RawCapture Frame(string source, string destination, Packet payload)
    {
        // The EtherType follows the payload: ARP for an ArpPacket, IPv4 for anything else.
        EthernetPacket ethernet = new EthernetPacket(PhysicalAddress.Parse(source), PhysicalAddress.Parse(destination),
            (payload is ArpPacket) ? EthernetType.Arp : EthernetType.IPv4);
        ethernet.PayloadPacket = payload;
        return new RawCapture(LinkLayers.Ethernet, new PosixTimeval(), ethernet.Bytes);
    }

    internal static Packet Ip(Packet transport, ProtocolType protocol)
    {
        // Every IP packet goes from the bwtest address to the near end. UpdateCalculatedValues
        // fills the length fields once payload and protocol are set.
        IPv4Packet ip = new IPv4Packet(IPAddress.Parse("10.210.0.2"), IPAddress.Parse("10.210.0.1"));
        ip.PayloadPacket = transport;
        ip.Protocol = protocol;
        ip.UpdateCalculatedValues();
        return ip;
    }

    private static void Feed(PacketCaptureProcessor writer, List<RawCapture> frames)
    {
        // Everything runs on the test's own thread: the frames are queued, flushed and processed
        // before the caller reads any result.
        frames.ForEach(writer.Enqueue);
        writer.Flush(true);
        writer.ProcessPending();
    }

    private static List<RawCapture> Frames()
    {
        UdpPacket udp = new UdpPacket(1000, 2000);
        udp.PayloadData = new byte[100];
        TcpPacket tcp = new TcpPacket(80, 1234);
        tcp.PayloadData = new byte[50];
        IPv4Packet icmp = new IPv4Packet(IPAddress.Parse("10.210.0.2"), IPAddress.Parse("10.210.0.1"));
        icmp.Protocol = ProtocolType.Icmp;
        icmp.PayloadData = new byte[40];
        // Byte 0 set to 8 is the ICMP echo-request type, so the payload reads as an ICMP message.
        icmp.PayloadData[0] = 8;
        ArpPacket arp = new ArpPacket(ArpOperation.Request, PhysicalAddress.Parse("000000000000"), IPAddress.Parse("10.210.0.1"),
            PhysicalAddress.Parse("0A0000000009"), IPAddress.Parse("10.210.0.9"));
        // The directions are relative to vm1 (00155D000001). UDP and ICMP leave it and TCP comes
        // to it. The ARP frame goes from an unregistered MAC to broadcast.
        return new List<RawCapture>
        {
            Frame("00155D000001", "0A0000000001", Ip(udp, ProtocolType.Udp)),
            Frame("0A0000000001", "00155D000001", Ip(tcp, ProtocolType.Tcp)),
            Frame("00155D000001", "0A0000000001", icmp),
            Frame("0A0000000009", "FFFFFFFFFFFF", arp),
        };
    }

    /// <summary>
    /// A registry holding only vm1, independent of hyperv.txt.
    /// </summary>
    private static HostRegistry Vm1Registry()
    {
        HostRegistry registry = new HostRegistry();
        HostEntry vm1 = new HostEntry();
        vm1.SetName("vm1");
        vm1.AddAddress("00155D000001");
        registry.RegisterHost(vm1);
        return registry;
    }

    [Fact]
    public void StartCaptureStop_BindsVmsTalliesAndWritesTheEncryptedReport()
    {
        Settings("1247164101=t0");
        // Seeds an existing report, so the test can check below that it is kept under a longer
        // name rather than overwritten.
        File.WriteAllText(ReportFile, "old");

        Assert.True(PacketCaptureService.StartCapture2());
        try
        {
            SendFromVm1(50);
            // Gives the capture and processing threads time to take in the datagrams before the
            // stop.
            Thread.Sleep(1500);
        }
        finally
        {
            PacketCaptureService.StopCapture2();
        }

        string log = File.ReadAllText(LogFile);
        Assert.Contains("VM vm1: 00155D000001", log);
        Assert.Contains("12471637131247164106t0", log);
        Assert.Contains("Licence key refused", log);
        Assert.Contains("1247163083", log);
        // Both worker threads must have ended once StopCapture2 returns. They are private statics,
        // so they are read by reflection.
        Assert.False(((Thread)Field(typeof(PacketCaptureService), null, "processThread")).IsAlive);
        Assert.False(((Thread)Field(typeof(PacketCaptureService), null, "scheduleThread")).IsAlive);
        Assert.Matches(@"vm1\toutput\t\d\d:00\tARP:\d+\tTCP:0\tUDP:[1-9]\d*\t", PacketCaptureService.Writer.ToString());
        Assert.Equal("old", File.ReadAllText(ReportFile + "124716521001247164928"));

        string[] report = File.ReadAllLines(ReportFile);
        Assert.Equal(new[] { "", "1247163353" }, report.Take(2));
        Assert.Equal("1247163333", report[3]);
        byte[] block = Convert.FromBase64String(report[2]);
        Assert.Equal(256, BitConverter.ToInt32(block, 0));
        Assert.Equal(256, BitConverter.ToInt32(block, 4));
        Assert.Equal(0, (block.Length - 8 - 512) % 32);
    }

    [Fact]
    public void Start_WithoutThatDevice_LogsItAndReturnsFalse()
    {
        // Names a device that does not exist, so the start must fail and log why.
        Settings("1247164101=zz");

        Assert.False(PacketCaptureService.StartCapture2());

        string log = File.ReadAllText(LogFile);
        Assert.Contains("12471637491247164106zz", log);
        Assert.Contains("1247165591", log);
    }

    [Fact]
    public void DayChange_WritesTheFinishedDayAndClearsTheTallies()
    {
        Settings("1247164101=t0");
        Assert.True(PacketCaptureService.StartCapture2());
        try
        {
            SendFromVm1(20);
            // Waits until vm1 has traffic in the tallies, so the finished day has something to
            // write.
            WaitFor(() => PacketCaptureService.Writer.ToString().Contains("vm1"));
            // Setting reportDay to yesterday makes the running service see a day change without
            // waiting for midnight.
            SetField("reportDay", DateTime.Now.Date.AddDays(-1));
            WaitFor(() => File.ReadAllText(LogFile).Contains("1247163287" + ReportFile));

            Assert.Contains("1247163287" + ReportFile, File.ReadAllText(LogFile));
            // After writing, reportDay moves on to today, and the tallies below are empty again.
            Assert.Equal(DateTime.Now.Date, (DateTime)Field(typeof(PacketCaptureService), null, "reportDay"));
            Assert.DoesNotContain("vm1", PacketCaptureService.Writer.ToString());
            Assert.True(File.Exists(ReportFile));
        }
        finally
        {
            PacketCaptureService.StopCapture2();
        }
    }

    [Fact]
    public void Quota_Reached_RunsTheCommandAndSetsTheVmState()
    {
        string ran = Path.Combine(work, "ran");
        // A script under the quota command's file name that appends "ran" to a file, leaving one
        // line per run.
        File.WriteAllText(Path.Combine(Base, "1247163977"), "#!/bin/sh\necho ran >> " + ran + "\n");
        Sh("chmod +x " + Path.Combine(Base, "1247163977"));
        Settings("1247164101=t0", "1247164250=0", "1247164285=3");

        Assert.True(PacketCaptureService.StartCapture2());
        try
        {
            // Waits for two runs, one for each machine in hyperv.txt; the asserts then expect both
            // to end Paused.
            WaitFor(() => File.Exists(ran) && File.ReadAllLines(ran).Length == 2);
        }
        finally
        {
            PacketCaptureService.StopCapture2();
        }

        Assert.Equal(new[] { "ran", "ran" }, File.ReadAllLines(ran));
        Assert.Contains("vm;vm1;Paused", Host());
        Assert.Contains("vm;vm2;Paused", Host());
        Assert.Contains("1247162415vm112471625801247162419", File.ReadAllText(LogFile));
    }

    [Fact]
    public void Quota_CountsWholeGigabytes_AndRequestsTheUrlWithHostAndAmount()
    {
        HttpListener listener = new HttpListener();
        // Next(1000) gives 0 to 999, so the port lies in 18000 to 18999, which lowers the chance
        // of a clash.
        int port = 18000 + new Random().Next(1000);
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // StartCapture2 is not called here, so the log and the writer statics are set by hand.
        PacketCaptureService.Log = new Logger("1247165453", string.Empty, 512, true);
        HostRegistry registry = new HostRegistry();
        Binder.RegisterVms(registry, null);
        PacketCaptureService.Writer = new PacketCaptureProcessor(registry, 60, new AutoResetEvent(false), 65535);
        // vm1 gets 1073741823 bytes, one short of a GiB (2^30 = 1073741824), and vm2 gets exactly
        // 2^30. With a quota of 1, only vm2 must trigger, and its whole gigabytes give the 1 in
        // the path.
        TrafficReport report = (TrafficReport)Field(typeof(PacketCaptureProcessor), PacketCaptureService.Writer, "_report");
        ((HostTally)report.tallies["vm1"]).GetRound(0).Counts[0, 1] = 1073741823L;
        ((HostTally)report.tallies["vm2"]).GetRound(3).Counts[1, 2] = 1073741824L;
        SetField("quotaGigabytes", 1);
        SetField("vmAction", 2);
        SetField("actionType", "1247162596");
        // The two digit tokens in the path must be replaced by the host and its gigabytes, giving
        // the /vm2/1 that is asserted below.
        SetField("actionCommand", "http://127.0.0.1:" + port + "/1247162503/1247162547");

        Call("EnforceQuotas");

        // GetContext blocks until the request arrives; if none is made, the test hangs here.
        HttpListenerContext request = listener.GetContext();
        Assert.Equal("/vm2/1", request.Request.Url.AbsolutePath);
        request.Response.Close();
        listener.Stop();
        // vm1 stayed under the quota, so its state is untouched.
        Assert.Contains("vm;vm1;Running", Host());
        Assert.Contains("vm;vm2;ShuttingDown", Host());
    }

    [Fact]
    public void QuotaMail_SendsTheRulesFileMailThroughSmtp()
    {
        TcpListener smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        string rules = Path.Combine(work, "rules");
        File.WriteAllText(rules, "1247162540=127.0.0.1\r\n1247162719=" + ((IPEndPoint)smtp.LocalEndpoint).Port
            + "\r\n1247162702=over 1247162503\r\n1247162744=admin@example.com\r\n1247162737=meter@example.com\r\n1247162630=1247162503 used 1247162547 GiB\r\n");
        SetField("rulesFile", rules);
        SetField("actionType", "1247162504");
        PacketCaptureService.Log = new Logger("1247165453", string.Empty, 512, true);
        string received = null;
        Thread sink = new Thread(() => received = SmtpSink(smtp));
        sink.Start();

        // 3 × 2^30 bytes must appear as "3 GiB" in the body.
        Call("RunQuotaAction", new TrafficTotal { Host = "vm1", Total = 3L * 1073741824L });

        // The 10-second timeout keeps a mail that never comes from hanging the test; the asserts
        // then fail instead.
        sink.Join(10000);
        smtp.Stop();
        Assert.Contains("Subject: over vm1", received);
        Assert.Contains("vm1 used 3 GiB", received);
        Assert.Contains("RCPT TO:<admin@example.com>", received);
        Assert.Contains("Mail sent to admin@example.com", File.ReadAllText(LogFile));
    }

    /// <summary>
    /// A minimal SMTP server for one connection. It greets with 220, answers 354 to DATA, 221 to
    /// QUIT and 250 to every other line, and records commands and message lines until QUIT or the
    /// end of the stream.
    /// </summary>
    private static string SmtpSink(TcpListener listener)
    {
        using (TcpClient client = listener.AcceptTcpClient())
        using (StreamReader reader = new StreamReader(client.GetStream()))
        using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
        {
            string all = "", line;
            writer.WriteLine("220 sink");
            while ((line = reader.ReadLine()) != null)
            {
                all += line + "\n";
                if (line == "DATA")
                {
                    writer.WriteLine("354 go on");
                    // Records the message up to the lone "."; the reply after this loop then
                    // acknowledges the message with 250.
                    while ((line = reader.ReadLine()) != "." && line != null)
                    {
                        all += line + "\n";
                    }
                }
                writer.WriteLine(line != null && line.StartsWith("QUIT") ? "221 bye" : "250 ok");
                if (line != null && line.StartsWith("QUIT"))
                {
                    break;
                }
            }
            return all;
        }
    }

    [Fact]
    public void Tally_ClassesEachFrameUnderItsHostAndDirection()
    {
        // With 60-minute bins, every frame of this test lands in the current hour's bin, written
        // HH:00.
        PacketCaptureProcessor writer = new PacketCaptureProcessor(Vm1Registry(), 60);
        List<RawCapture> frames = Frames();
        // Adds a frame of 60 zero bytes, whose EtherType 0 is neither IPv4 nor ARP; the asserts
        // check the other frames still tally.
        frames.Insert(0, new RawCapture(LinkLayers.Ethernet, new PosixTimeval(), new byte[60]));
        Feed(writer, frames);

        string bin = DateTime.Now.ToString("HH") + ":00";
        string text = writer.ToString();
        // UDP 108 is the 8-byte header plus 100 payload bytes. TCP 70 below is the 20-byte header
        // plus 50 bytes. ARP 28 is the size of an Ethernet/IPv4 ARP packet. vm1's total of 210 is
        // 108 + 32 + 70.
        Assert.Contains("vm1\toutput\t" + bin + "\tARP:0\tTCP:0\tUDP:108\tICMP:32\tIGMP:0\r\n", text);
        Assert.Contains("vm1\tinput\t" + bin + "\tARP:0\tTCP:70\tUDP:0\tICMP:0\tIGMP:0\r\n", text);
        Assert.Contains("unknown\tinput\t" + bin + "\tARP:28\tTCP:0\tUDP:0\tICMP:0\tIGMP:0\r\n", text);
        Assert.Equal(210, writer.SummarizeTotals(-1, -1).Single(t => t.Host == "vm1").Total);
    }

    [Fact]
    public void HostRefresh_TalliesAVmAddedWhileRunningUnderItsName()
    {
        HostRegistry registry = new HostRegistry();
        Binder.RegisterVms(registry, null);
        // Ten-minute bins, so each HostTally holds (1440 + 10 - 1) / 10 = 144 of them, as asserted
        // below.
        PacketCaptureProcessor writer = new PacketCaptureProcessor(registry, 10, new AutoResetEvent(false), 65535);
        WriteHost("vm;vm3;Running\nnic;vm3;Network Adapter;00155D000003;External\n");

        // Binding again reads the changed hyperv.txt and registers vm3 with the running
        // processor's registry.
        Binder.RegisterVms(registry, null);
        UdpPacket udp = new UdpPacket(1000, 2000);
        Feed(writer, new List<RawCapture> { Frame("00155D000003", "0A0000000001", Ip(udp, ProtocolType.Udp)) });

        Assert.Contains("vm3\toutput\t", writer.ToString());
        TrafficReport report = (TrafficReport)Field(typeof(PacketCaptureProcessor), writer, "_report");
        Assert.Equal(144, ((HostTally)report.tallies["vm3"]).GetRoundsCount());
    }

    [Fact]
    public void DebugVm_LogsOnlyThatVmsPackets()
    {
        PacketCaptureProcessor writer = new PacketCaptureProcessor(Vm1Registry(), 60, new AutoResetEvent(false), 65535);
        // The filter is given in upper case, yet vm1's packets are logged, so the match ignores
        // case.
        writer.SetFilter("VM1");
        Feed(writer, Frames());

        string[] lines = writer.GetReportText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        // A header line plus vm1's three packets: UDP and ICMP from it and TCP to it. The ARP
        // frame is not vm1's.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("Timestamp\tSrcName\tDstName\tProtocol\tSrcMac", lines[0]);
        Assert.Contains("\tvm1\t\tUDP\t00155D000001\t", lines[1]);
        Assert.DoesNotContain("ARP", string.Join("\n", lines));
    }
}
