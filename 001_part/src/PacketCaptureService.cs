/*
 * Captures packets on one configured network interface, tallies traffic per virtual machine,
 * writes a daily report file and acts on hosts whose traffic passes a gigabyte quota.
 * StartCapture2 loads settings, imports an RSA public key, fills the host registry, picks the
 * device and starts four background threads before opening the device. Captured packets are handed
 * to Writer.Enqueue; ProcessLoop drains Writer when WriteSignal wakes it, ScheduleLoop writes
 * reports on an interval and at each date change, QuotaLoop checks totals, and RefreshHostsLoop
 * re-registers VMs. StopCapture2 is only valid after StartCapture2 returned true: it closes the
 * device, sets the stop flags under their locks, waits for the worker threads and writes a final
 * report. When the license check in WriteReport fails, the report is written as base64
 * hybrid-encrypted data instead of plain text.
 */
using Microsoft.Virtualization.Client.Management;
using PacketDotNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using parsercmd;

internal static class PacketCaptureService
{
	/// <summary>
	/// Packet processor holding the queue and per-host tallies; it is created only after a device
	/// is found, so it stays null when StartCapture2 returns false.
	/// </summary>
	public static PacketCaptureProcessor Writer;

	/// <summary>
	/// Host registry filled by Binder.RegisterVms, shared with Writer and re-registered every 30
	/// seconds by RefreshHostsLoop.
	/// </summary>
	public static HostRegistry Flows;

	/// <summary>
	/// Auto-reset event given to Writer; ProcessLoop blocks on it when nothing is ready, and
	/// StopCapture2 sets it so a blocked ProcessLoop can see the stop flag.
	/// </summary>
	public static AutoResetEvent WriteSignal;

	public static Logger Log;

	/// <summary>
	/// Moment of the next interim report; it starts at midnight of reportDay plus reportInterval
	/// minutes and is moved forward from the write time after each interim report.
	/// </summary>
	private static DateTime nextReportTime;

	/// <summary>
	/// Midnight of the current reporting day; GetReportPath puts it in the file name, and
	/// ScheduleLoop advances it only after writing the old day's final report.
	/// </summary>
	private static DateTime reportDay;

	/// <summary>
	/// Set by LoadSettings and cleared by SelectDevice when no interface matches, so StartCapture2
	/// uses it as its success flag; the first WriteReport then clears it and moves aside any report
	/// file already present for the day.
	/// </summary>
	private static bool firstRun;

	private static string reportPath;

	private static Thread processThread;

	private static Thread scheduleThread;

	private static Thread refreshThread;

	private static Thread quotaThread;

	/// <summary>
	/// Read and written only under processLock; setting it makes ProcessLoop drain and flush Writer
	/// before exiting.
	/// </summary>
	private static bool stopProcessing;

	/// <summary>
	/// Read and written only under scheduleLock; ScheduleLoop checks it after its one-second sleep.
	/// </summary>
	private static bool stopScheduling;

	private static object processLock;

	private static object scheduleLock;

	/// <summary>
	/// Quota in whole gigabytes; totals are integer-divided by 2^30 before comparison, so
	/// 107374182399 bytes counts as 99 and misses a quota of 100.
	/// </summary>
	private static int quotaGigabytes;

	private static string actionType;

	private static string actionCommand;

	private static int reportInterval;

	private static string reportDirectory;

	private static string licenseKey;

	private static string licenseName;

	private static string interfaceName;

	private static int bufferSize;

	/// <summary>
	/// Chooses how QuotaLoop checks quotas: 0 checks every pass with a once-per-day mark per host,
	/// other values run EnforceQuotas on a fixed period.
	/// </summary>
	private static int checkMode;

	/// <summary>
	/// Passed to SetVmState: 0 leaves VMs alone, 1 powers off, 2 shuts down, 3 pauses.
	/// </summary>
	private static int vmAction;

	private static string filter;

	private static string reportPrefix = StringTable.gf(1247163704);

	private static string rulesFile;

	private static string settingsFile;

	private static string baseDirectory;

	/// <summary>
	/// Third argument of the license check; LoadSettings keeps 2 when the settings file is missing
	/// and uses 3 when the key is present but empty.
	/// </summary>
	private static int licenseMode = 2;

	private static SharpPcap.LibPcap.LibPcapLiveDeviceList deviceList;

	private static SharpPcap.LibPcap.LibPcapLiveDevice device;

	/// <summary>
	/// Holds only the modulus and exponent from resources, so it can encrypt each report's session
	/// key and IV but cannot decrypt them.
	/// </summary>
	private static RSACryptoServiceProvider rsa;

	private static CspParameters cspParameters;

	private static RijndaelManaged rijndael;

	private static byte[] encryptedKey;

	private static byte[] encryptedIv;

	private static byte[] sessionKey;

	private static byte[] sessionIv;

	/// <summary>
	/// Built from resource key, IV and check bytes; its ar result decides whether WriteReport
	/// writes plain text or encrypted output.
	/// </summary>
	private static KeyEnvelope keyEnvelope;

	/// <summary>
	/// Filled by LoadMachineId and written into the header of encrypted reports.
	/// </summary>
	private static string machineId = string.Empty;

	/// <summary>
	/// Built by LogDevice and reset for each device logged, so after SelectDevice it holds the
	/// addresses of the matched device, or of the last one listed when none matched.
	/// </summary>
	private static string deviceAddresses = string.Empty;

	/// <summary>
	/// Host count as text, refreshed by RefreshHostsLoop and placed in the encrypted report header.
	/// </summary>
	private static string hostCount = StringTable.gf(1247162765);
	/// <summary>
	/// Returns false with no threads started and Writer still null when no interface matches;
	/// otherwise the device is opened last, so Writer and the worker threads already exist when
	/// OnPacketArrival first fires.
	/// </summary>
	public static bool StartCapture2()
	{
		PacketCaptureService.stopProcessing = (PacketCaptureService.stopScheduling = false);
		PacketCaptureService.processLock = new object();
		PacketCaptureService.scheduleLock = new object();
		// Log is created before LoadSettings because LoadSettings writes every setting to it.
		PacketCaptureService.Log = new Logger(StringTable.gf(1247165453), string.Empty, 512, true);
		PacketCaptureService.Log.Write(StringTable.gf(1247165499), StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247165483), StringTable.gf(1247165086));
		PacketCaptureService.baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
		PacketCaptureService.rulesFile = PacketCaptureService.baseDirectory + StringTable.gf(1247165640);
		PacketCaptureService.settingsFile = PacketCaptureService.baseDirectory + StringTable.gf(1247165691);
		// Must run before reportDay and nextReportTime are set, since they depend on
		// reportInterval.
		PacketCaptureService.LoadSettings();
		PacketCaptureService.reportDay = DateTime.Now.Date;
		// Example: with a 60-minute interval and a start at 14:30, nextReportTime is 01:00 today,
		// already past, so ScheduleLoop writes an interim report within about a second.
		PacketCaptureService.nextReportTime = PacketCaptureService.reportDay.AddMinutes(PacketCaptureService.reportInterval);
		PacketCaptureService.WriteSignal = new AutoResetEvent(false);
		PacketCaptureService.cspParameters = new CspParameters();
		// The key container is named after the current UTC time, giving each start its own
		// container.
		PacketCaptureService.cspParameters.KeyContainerName = DateTime.Now.ToUniversalTime().ToString();
		PacketCaptureService.rsa = new RSACryptoServiceProvider(PacketCaptureService.cspParameters);
		PacketCaptureService.rsa.PersistKeyInCsp = true;
		RSAParameters parameters = default(RSAParameters);
		parameters.Exponent = LocalizedResources.GetBinaryResource1();
		parameters.Modulus = LocalizedResources.GetBinaryResource2();
		PacketCaptureService.rsa.ImportParameters(parameters);
		byte[] key = LocalizedResources.GetBinaryResource3();
		byte[] iV = LocalizedResources.GetBinaryResource4();
		byte[] crc = LocalizedResources.GetBinaryResource5();
		// Created before RegisterVms and SelectDevice, so WriteReport can always reach it once
		// threads are running.
		PacketCaptureService.keyEnvelope = new KeyEnvelope(key, iV, crc, PacketCaptureService.Log);
		PacketCaptureService.Flows = new HostRegistry();
		Binder.RegisterVms(PacketCaptureService.Flows, PacketCaptureService.Log);
		PacketCaptureService.Log.Write(StringTable.gf(1247165672) + PacketCaptureService.Flows.GetHostEntries().Count.ToString(), StringTable.gf(1247165086));
		PacketCaptureService.SelectDevice();
		// SelectDevice clears firstRun when no interface name matched.
		if (!PacketCaptureService.firstRun)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247165591), StringTable.gf(1247165086));
			return false;
		}
		PacketCaptureService.LoadMachineId();
		PacketCaptureService.Writer = new PacketCaptureProcessor(PacketCaptureService.Flows, PacketCaptureService.reportInterval, PacketCaptureService.WriteSignal, PacketCaptureService.bufferSize);
		PacketCaptureService.Writer.SetFilter(PacketCaptureService.filter);
		PacketCaptureService.Log.Write(string.Format(StringTable.gf(1247165778), PacketCaptureService.bufferSize, PacketCaptureService.reportInterval), StringTable.gf(1247165086));
		PacketCaptureService.refreshThread = new Thread(PacketCaptureService.RefreshHostsLoop);
		PacketCaptureService.refreshThread.Start();
		PacketCaptureService.Log.Write(string.Format(StringTable.gf(1247165797), PacketCaptureService.refreshThread.ManagedThreadId), StringTable.gf(1247165086));
		PacketCaptureService.processThread = new Thread(PacketCaptureService.ProcessLoop);
		PacketCaptureService.processThread.Start();
		PacketCaptureService.Log.Write(string.Format(StringTable.gf(1247165733), PacketCaptureService.processThread.ManagedThreadId), StringTable.gf(1247165086));
		PacketCaptureService.quotaThread = new Thread(PacketCaptureService.QuotaLoop);
		PacketCaptureService.quotaThread.Start();
		PacketCaptureService.Log.Write(string.Format(StringTable.gf(1247165921), PacketCaptureService.quotaThread.ManagedThreadId), StringTable.gf(1247165086));
		PacketCaptureService.scheduleThread = new Thread(PacketCaptureService.ScheduleLoop);
		PacketCaptureService.scheduleThread.Start();
		PacketCaptureService.Log.Write(string.Format(StringTable.gf(1247162974), PacketCaptureService.scheduleThread.ManagedThreadId), StringTable.gf(1247165086));
		// Bounds how long device.StopCapture in StopCapture2 waits for the capture thread to end.
		PacketCaptureService.device.StopCaptureTimeout = new TimeSpan(0, 0, 5);
		PacketCaptureService.device.OnPacketArrival += PacketCaptureService.OnPacketArrival;
		// Promiscuous mode is needed because the card carries the guests' traffic, not only frames
		// addressed to the host; the 1000 ms read timeout lets the capture loop notice a stop
		// request. The capture buffer of 52428800 bytes is 50 MiB.
		PacketCaptureService.device.Open(new SharpPcap.DeviceConfiguration { Mode = SharpPcap.DeviceModes.Promiscuous, ReadTimeout = 1000, BufferSize = 52428800 });
		PacketCaptureService.device.StartCapture();
		return true;
	}

	/// <summary>
	/// The device is stopped and closed first so no packet is enqueued during shutdown;
	/// refreshThread and quotaThread are aborted because they sleep for 30 seconds and 5 minutes,
	/// while the processing and scheduling threads are stopped by flag and awaited, so the final
	/// WriteReport runs with no other report writer active.
	/// </summary>
	public static void StopCapture2()
	{
		PacketCaptureService.device.StopCapture();
		PacketCaptureService.device.Close();
		lock (PacketCaptureService.processLock)
		{
			PacketCaptureService.stopProcessing = true;
		}
		lock (PacketCaptureService.scheduleLock)
		{
			PacketCaptureService.stopScheduling = true;
		}
		// Wakes ProcessLoop if it is blocked in WaitOne so it can read the stop flag.
		PacketCaptureService.WriteSignal.Set();
		PacketCaptureService.refreshThread.Abort();
		PacketCaptureService.quotaThread.Abort();
		Thread.Sleep(2000);
		while (PacketCaptureService.processThread.IsAlive)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247162977), StringTable.gf(1247165086));
			Thread.Sleep(1000);
		}
		while (PacketCaptureService.scheduleThread.IsAlive)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247162929), StringTable.gf(1247165086));
			Thread.Sleep(1000);
		}
		PacketCaptureService.WriteReport();
		PacketCaptureService.Log.Write(StringTable.gf(1247163083), StringTable.gf(1247165086));
	}
	/// <summary>
	/// Any exception from the provider leaves a fixed fallback string as the machine id.
	/// </summary>
	private static void LoadMachineId()
	{
		try
		{
			MachineIdProvider provider = new MachineIdProvider();
			PacketCaptureService.machineId = provider.GetMachineId();
		}
		catch
		{
			PacketCaptureService.machineId = StringTable.gf(1247164500);
		}
	}
	/// <summary>
	/// Each pass reads the stop flag under its lock, then either processes ready items or waits on
	/// WriteSignal; on stop or abort it drains Writer, calls Flush(true), and drains again so items
	/// left ready by the flush are also processed.
	/// </summary>
	private static void ProcessLoop()
	{
		bool stop = false;
		try
		{
			while (Thread.CurrentThread.IsAlive)
			{
				lock (PacketCaptureService.processLock)
				{
					stop = PacketCaptureService.stopProcessing;
				}
				if (stop)
				{
					break;
				}
				if (PacketCaptureService.Writer.GetReadyCount() != 0)
				{
					PacketCaptureService.Writer.ProcessPending();
				}
				else
				{
					PacketCaptureService.WriteSignal.WaitOne();
				}
			}
			if (stop)
			{
				PacketCaptureService.Writer.ProcessPending();
				PacketCaptureService.Writer.Flush(true);
				PacketCaptureService.Writer.ProcessPending();
				PacketCaptureService.Log.Write(StringTable.gf(1247163077), StringTable.gf(1247165086));
			}
		}
		catch (ThreadAbortException ex)
		{
			PacketCaptureService.Writer.ProcessPending();
			PacketCaptureService.Writer.Flush(true);
			PacketCaptureService.Writer.ProcessPending();
			PacketCaptureService.Log.Write(StringTable.gf(1247163023) + ex.Message, StringTable.gf(1247165086));
		}
	}
	/// <summary>
	/// Runs on the capture thread and only enqueues, leaving processing to ProcessLoop.
	/// </summary>
	private static void OnPacketArrival(object sender, SharpPcap.PacketCapture e)
	{
		PacketCaptureService.Writer.Enqueue(e.GetPacket());
	}

	/// <summary>
	/// Drains Writer around Flush(false), then writes the report for reportDay; an empty report
	/// writes nothing. If the license check passes, the text goes out as is, plus a second file
	/// with GetReportText output when a filter is set; otherwise a header and the report are
	/// encrypted.
	/// </summary>
	private static void WriteReport()
	{
		PacketCaptureService.Writer.ProcessPending();
		PacketCaptureService.Writer.Flush(false);
		PacketCaptureService.Writer.ProcessPending();
		PacketCaptureService.reportPath = PacketCaptureService.GetReportPath();
		// The second file sits beside the report and carries the filter text and a timestamp in
		// its name.
		string debugLogPath = Path.GetDirectoryName(PacketCaptureService.reportPath) + StringTable.gf(1247163210) + PacketCaptureService.filter + DateTime.Now.ToString(StringTable.gf(1247164951)) + StringTable.gf(1247164928);
		if (PacketCaptureService.firstRun)
		{
			PacketCaptureService.firstRun = false;
			// On the first report of a run an existing file for the same day is renamed rather
			// than overwritten.
			if (File.Exists(PacketCaptureService.reportPath))
			{
				File.Move(PacketCaptureService.reportPath, PacketCaptureService.GetBackupPath(PacketCaptureService.reportPath));
			}
		}
		string reportText = PacketCaptureService.Writer.ToString();
		if (reportText == string.Empty)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247163206), StringTable.gf(1247165086));
			return;
		}
		if (PacketCaptureService.keyEnvelope.ar(PacketCaptureService.licenseKey, PacketCaptureService.licenseName, PacketCaptureService.licenseMode))
		{
			try
			{
				using (StreamWriter streamWriter = new StreamWriter(PacketCaptureService.reportPath, false))
				{
					streamWriter.Write(reportText);
					streamWriter.Close();
				}
			}
			catch (Exception ex)
			{
				PacketCaptureService.Log.Write(StringTable.gf(1247163239) + ex.ToString(), StringTable.gf(1247165086));
			}
			if (PacketCaptureService.filter != string.Empty)
			{
				string report = PacketCaptureService.Writer.GetReportText();
				if (!string.IsNullOrEmpty(report))
				{
					try
					{
						using (StreamWriter streamWriter2 = new StreamWriter(debugLogPath, false))
						{
							streamWriter2.Write(report);
							streamWriter2.Close();
						}
						return;
					}
					catch (Exception ex2)
					{
						PacketCaptureService.Log.Write(StringTable.gf(1247163157) + ex2.ToString(), StringTable.gf(1247165086));
						return;
					}
				}
				return;
			}
			return;
		}
		// The header fields are joined with one separator and the header ends with another before
		// the report text.
		reportText = string.Concat(new object[]
		{
			PacketCaptureService.licenseName,
			StringTable.gf(1247163196),
			PacketCaptureService.deviceAddresses,
			StringTable.gf(1247163196),
			PacketCaptureService.hostCount,
			StringTable.gf(1247163196),
			PacketCaptureService.machineId,
			StringTable.gf(1247163179),
			reportText
		});
		// Encoding.Default is the system code page, so reading the decrypted bytes needs the same
		// code page.
		byte[] bytes = Encoding.Default.GetBytes(reportText);
		PacketCaptureService.rijndael = new RijndaelManaged();
		// A 256-bit block size means Rijndael rather than AES, whose block is fixed at 128 bits; a
		// new random key and IV are made for each report.
		PacketCaptureService.rijndael.KeySize = 256;
		PacketCaptureService.rijndael.BlockSize = 256;
		PacketCaptureService.rijndael.Mode = CipherMode.CBC;
		PacketCaptureService.sessionKey = PacketCaptureService.rijndael.Key;
		PacketCaptureService.sessionIv = PacketCaptureService.rijndael.IV;
		// The true argument selects OAEP padding for the RSA encryption of key and IV.
		PacketCaptureService.encryptedKey = PacketCaptureService.rsa.Encrypt(PacketCaptureService.sessionKey, true);
		PacketCaptureService.encryptedIv = PacketCaptureService.rsa.Encrypt(PacketCaptureService.sessionIv, true);
		int num = PacketCaptureService.encryptedKey.Length;
		int num2 = PacketCaptureService.encryptedIv.Length;
		// BitConverter uses machine byte order, little-endian on x86, for the two 4-byte length
		// prefixes.
		byte[] bytes2 = BitConverter.GetBytes(num);
		byte[] bytes3 = BitConverter.GetBytes(num2);
		MemoryStream memoryStream = new MemoryStream();
		CryptoStream cryptoStream = new CryptoStream(memoryStream, PacketCaptureService.rijndael.CreateEncryptor(), CryptoStreamMode.Write);
		// These writes go straight to memoryStream, so the lengths and RSA-encrypted key and IV
		// stand unencrypted before the ciphertext; for a 2048-bit modulus that prefix is 4 + 4 +
		// 256 + 256 = 520 bytes.
		memoryStream.Write(bytes2, 0, bytes2.Length);
		memoryStream.Write(bytes3, 0, bytes3.Length);
		memoryStream.Write(PacketCaptureService.encryptedKey, 0, num);
		memoryStream.Write(PacketCaptureService.encryptedIv, 0, num2);
		cryptoStream.Write(bytes, 0, bytes.Length);
		// FlushFinalBlock writes the padded last block so ToArray below sees the whole ciphertext;
		// closing cryptoStream first would also close memoryStream.
		cryptoStream.FlushFinalBlock();
		memoryStream.Position = 0;
		string s = Convert.ToBase64String(memoryStream.ToArray());
		cryptoStream.Close();
		memoryStream.Close();
		try
		{
			using (StreamWriter streamWriter3 = new StreamWriter(PacketCaptureService.reportPath, false))
			{
				// The base64 payload is written between a resource header line and two fixed
				// marker lines.
				streamWriter3.WriteLine(LocalizedResources.GetStringResource());
				streamWriter3.WriteLine(StringTable.gf(1247163353));
				streamWriter3.WriteLine(s);
				streamWriter3.WriteLine(StringTable.gf(1247163333));
				streamWriter3.Flush();
				streamWriter3.Close();
			}
		}
		catch (Exception ex3)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247163363) + ex3.ToString(), StringTable.gf(1247165086));
		}
	}
	/// <summary>
	/// Polls once a second; a date change writes the final report for the old day, clears tallies
	/// and only then advances reportDay so the final write still uses the old date in its file
	/// name, while within a day an interim report is written when nextReportTime is reached.
	/// </summary>
	private static void ScheduleLoop()
	{
		bool stop = false;
		DateTime now = DateTime.Now;
		try
		{
			while (Thread.CurrentThread.IsAlive)
			{
				lock (PacketCaptureService.scheduleLock)
				{
					// The flag is checked after the sleep below, so one more pass can run after it
					// is set.
					stop = PacketCaptureService.stopScheduling;
				}
				if (DateTime.Now.Date > PacketCaptureService.reportDay)
				{
					PacketCaptureService.WriteReport();
					PacketCaptureService.Writer.ClearTallies();
					PacketCaptureService.reportDay = DateTime.Now.Date;
					PacketCaptureService.nextReportTime = PacketCaptureService.reportDay.AddMinutes(PacketCaptureService.reportInterval);
					PacketCaptureService.Log.Write(StringTable.gf(1247163287) + PacketCaptureService.reportPath, StringTable.gf(1247165086));
				}
				else
				{
					now = DateTime.Now;
					if (now >= PacketCaptureService.nextReportTime)
					{
						// The next time counts from now, not from the missed target: a write at
						// 09:00:00.5 with a 60-minute interval schedules 10:00:00.5, and missed
						// intervals are not replayed.
						PacketCaptureService.nextReportTime = now.AddMinutes(PacketCaptureService.reportInterval);
						PacketCaptureService.WriteReport();
					}
				}
				Thread.Sleep(1000);
				if (stop)
				{
					break;
				}
			}
			PacketCaptureService.Log.Write(StringTable.gf(1247163321), StringTable.gf(1247165086));
		}
		catch (Exception ex)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247163301) + ex.Message, StringTable.gf(1247165086));
		}
	}
	/// <summary>
	/// Uses its own registry, separate from Flows, where a host index of 0 means no quota action
	/// yet today and 1 means an action already ran; indexes reset after each midnight.
	/// </summary>
	private static void QuotaLoop()
	{
		HostRegistry registry = new HostRegistry();
		Binder.RegisterVms(registry, null);
		foreach (HostEntry entry in registry.GetHostEntries())
		{
			entry.SetIndex(0);
		}
		// t starts with a time of day, so the first reset happens once the date moves past today's
		// date.
		DateTime t = DateTime.Now;
		double num = 0.0;
		// Check period in minutes: 1 uses reportInterval, 2 to 7 give 120 to 720 in steps of 120,
		// unknown values give 60; with a 120-minute period started at 08:00 the first
		// EnforceQuotas runs on the first five-minute pass at or after 10:00.
		switch (PacketCaptureService.checkMode)
		{
		case 0:
			num = 10.0;
			break;
		case 1:
			num = PacketCaptureService.reportInterval;
			break;
		case 2:
			num = 120.0;
			break;
		case 3:
			num = 240.0;
			break;
		case 4:
			num = 360.0;
			break;
		case 5:
			num = 480.0;
			break;
		case 6:
			num = 600.0;
			break;
		case 7:
			num = 720.0;
			break;
		default:
			num = 60.0;
			break;
		}
		DateTime dateTime = DateTime.Now.AddMinutes(num);
		try
		{
			while (Thread.CurrentThread.IsAlive)
			{
				if (DateTime.Now.Date > t)
				{
					t = DateTime.Now.Date;
					foreach (HostEntry entry2 in registry.GetHostEntries())
					{
						entry2.SetIndex(0);
					}
				}
				// Mode 0 checks on every five-minute pass and acts on a host only while its index
				// is 0, so each host is acted on at most once per day.
				if (PacketCaptureService.checkMode == 0)
				{
					List<TrafficTotal> list = PacketCaptureService.Writer.SummarizeTotals(-1, -1);
					foreach (HostEntry entry3 in registry.GetHostEntries())
					{
						foreach (TrafficTotal total in list)
						{
							if (total.Total / 1073741824L >= PacketCaptureService.quotaGigabytes && entry3.GetName().Equals(total.Host, StringComparison.OrdinalIgnoreCase) && entry3.GetIndex() == 0)
							{
								entry3.SetIndex(1);
								PacketCaptureService.SetVmState(total.Host, PacketCaptureService.vmAction);
								new Thread(PacketCaptureService.RunQuotaAction).Start(total);
							}
						}
					}
				}
				else if (DateTime.Now >= dateTime)
				{
					PacketCaptureService.EnforceQuotas();
					dateTime = DateTime.Now.AddMinutes(num);
				}
				// The registry is refreshed each pass so new VMs can be matched on the next pass.
				Binder.RegisterVms(registry, null);
				Thread.Sleep(300000);
			}
		}
		catch (Exception ex)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247162433) + ex.Message, StringTable.gf(1247165086));
		}
	}
	/// <summary>
	/// Every total at or over the quota gets the configured action and VM state change on each
	/// call, with no per-day mark; a null summary does nothing.
	/// </summary>
	private static void EnforceQuotas()
	{
		List<TrafficTotal> list = PacketCaptureService.Writer.SummarizeTotals(-1, -1);
		if (list == null)
		{
			return;
		}
		foreach (TrafficTotal total in list)
		{
			if (total.Total / 1073741824L >= PacketCaptureService.quotaGigabytes)
			{
				new Thread(PacketCaptureService.RunQuotaAction).Start(total);
				PacketCaptureService.SetVmState(total.Host, PacketCaptureService.vmAction);
			}
		}
	}
	/// <summary>
	/// Action 0 does nothing; 1 to 3 choose power off, shut down or pause, and any other value
	/// keeps Running as the target. The host caches are refreshed so the VM list is current, and
	/// each VM whose name matches case-insensitively is set and waited on by polling its task every
	/// 50 ms.
	/// </summary>
	private static void SetVmState(string vmName, int action)
	{
		if (action == 0)
		{
			return;
		}
		string arg = StringTable.gf(1247162394);
		VMComputerSystemState vMComputerSystemState = VMComputerSystemState.Running;
		switch (action)
		{
		case 1:
			vMComputerSystemState = VMComputerSystemState.PowerOff;
			arg = StringTable.gf(1247162385);
			break;
		case 2:
			vMComputerSystemState = VMComputerSystemState.ShuttingDown;
			arg = StringTable.gf(1247162368);
			break;
		case 3:
			vMComputerSystemState = VMComputerSystemState.Paused;
			arg = StringTable.gf(1247162419);
			break;
		}
		try
		{
			IHostComputerSystem hostComputerSystem = ObjectLocator.GetHostComputerSystem(Server.LocalHost);
			hostComputerSystem.UpdateAssociationCache();
			hostComputerSystem.UpdatePropertyCache();
			foreach (IVMComputerSystem current in hostComputerSystem.VMComputerSystems)
			{
				if (current.Name.Equals(vmName, StringComparison.OrdinalIgnoreCase))
				{
					IVMTask iVMTask = current.BeginSetState(vMComputerSystemState);
					while (!iVMTask.IsCompleted)
					{
						Thread.Sleep(50);
					}
					if (PacketCaptureService.Log != null)
					{
						PacketCaptureService.Log.Write(StringTable.gf(1247162415) + vmName + StringTable.gf(1247162580) + arg, StringTable.gf(1247165086));
					}
				}
			}
		}
		catch (Exception ex)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247162565) + ex.ToString(), StringTable.gf(1247165086));
		}
	}
	/// <summary>
	/// Runs on its own thread with a TrafficTotal; anything else returns at once. Placeholders in
	/// the configured text are replaced with the host name and whole gigabytes, then a URL request,
	/// a command or a mail is run, and a log line records the type, summary, result and thread id.
	/// </summary>
	private static void RunQuotaAction(object state)
	{
		string command = string.Empty;
		string result = string.Empty;
		string summary = string.Empty;
		TrafficTotal total = state as TrafficTotal;
		if (total == null)
		{
			return;
		}
		string gigabytes = (total.Total / 1073741824L).ToString();
		if (PacketCaptureService.actionType != null)
		{
			if (PacketCaptureService.actionType == StringTable.gf(1247162596))
			{
				command = PacketCaptureService.actionCommand.Replace(StringTable.gf(1247162503), total.Host);
				command = command.Replace(StringTable.gf(1247162547), gigabytes);
				summary = command;
				result = RuleEngine.OpenUrl(command);
			}
			else if (PacketCaptureService.actionType == StringTable.gf(1247162514))
			{
				command = PacketCaptureService.actionCommand.Replace(StringTable.gf(1247162503), total.Host);
				command = command.Replace(StringTable.gf(1247162547), gigabytes);
				summary = command;
				// Text from the separator onward, trimmed, becomes the second argument to
				// RunCommand and the part before it the command; with no separator the second
				// argument is empty.
				int separatorIndex = command.IndexOf(StringTable.gf(1247164667));
				if (separatorIndex != -1)
				{
					result = command.Substring(separatorIndex).Trim();
					command = command.Substring(0, separatorIndex).Trim();
				}
				else
				{
					result = string.Empty;
				}
				result = RuleEngine.RunCommand(command, result);
			}
			else if (PacketCaptureService.actionType == StringTable.gf(1247162504))
			{
				// The mail settings are read from the rules file on each call, so edits apply
				// without a restart.
				string option1 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162540));
				string option2 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162719));
				string option3 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162702));
				string option4 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162744));
				string option5 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162737));
				string option6 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162732));
				string option7 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162643));
				string option8 = IniFile.ReadValueFromFile(PacketCaptureService.rulesFile, StringTable.gf(1247162630));
				// An empty body falls back to fixed text before placeholder substitution.
				if (option8 == string.Empty)
				{
					option8 = StringTable.gf(1247162685);
				}
				option3 = option3.Replace(StringTable.gf(1247162503), total.Host).Replace(StringTable.gf(1247162547), gigabytes);
				option8 = option8.Replace(StringTable.gf(1247162503), total.Host).Replace(StringTable.gf(1247162547), gigabytes);
				summary = StringTable.gf(1247162668) + option1 + StringTable.gf(1247162660) + option2 + StringTable.gf(1247164685) + option4 + StringTable.gf(1247164685) + option3 + StringTable.gf(1247164790);
				result = RuleEngine.SendMail(option4, option3, option8, option5, option1, option2, option6, option7);
			}
		}
		PacketCaptureService.Log.Write(StringTable.gf(1247162844) + PacketCaptureService.actionType + StringTable.gf(1247162828) + summary + StringTable.gf(1247162821) + result + StringTable.gf(1247162858) + Thread.CurrentThread.ManagedThreadId.ToString(), StringTable.gf(1247165086));
	}
	/// <summary>
	/// Uses reportDirectory, or a subfolder of the base directory when it is empty, creating the
	/// folder if needed; the name uses reportDay, not the current date, so a write after midnight
	/// before ScheduleLoop rolls over still goes to the old day's file.
	/// </summary>
	private static string GetReportPath()
	{
		string text = string.Empty;
		if (PacketCaptureService.reportDirectory != string.Empty)
		{
			text = PacketCaptureService.reportDirectory;
		}
		else
		{
			text = AppDomain.CurrentDomain.BaseDirectory + StringTable.gf(1247162777);
		}
		if (!Directory.Exists(text))
		{
			Directory.CreateDirectory(text);
		}
		return text + StringTable.gf(1247162773) + PacketCaptureService.reportPrefix + PacketCaptureService.reportDay.ToString(StringTable.gf(1247164951)) + StringTable.gf(1247164928);
	}
	/// <summary>
	/// Tries the stem plus a separator and 0 to 999, keeping the first name not in use; if all 1000
	/// exist it returns the tick count plus the extension, a name without the report's directory.
	/// </summary>
	private static string GetBackupPath(string path)
	{
		string stem = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
		string result = DateTime.Now.Ticks.ToString() + StringTable.gf(1247164928);
		string text = string.Empty;
		for (int i = 0; i < 1000; i++)
		{
			text = stem + StringTable.gf(1247165210) + i.ToString() + StringTable.gf(1247164928);
			if (!File.Exists(text))
			{
				result = text;
				break;
			}
		}
		return result;
	}
	/// <summary>
	/// Re-registers VMs every 30 seconds and updates hostCount; a failed count falls back to a
	/// fixed string. StopCapture2 ends it by abort, which the outer catch logs.
	/// </summary>
	private static void RefreshHostsLoop()
	{
		try
		{
			while (Thread.CurrentThread.IsAlive)
			{
				Binder.RegisterVms(PacketCaptureService.Flows, PacketCaptureService.Log);
				Thread.Sleep(30000);
				try
				{
					PacketCaptureService.hostCount = PacketCaptureService.Flows.GetHostEntries().Count.ToString();
				}
				catch
				{
					PacketCaptureService.hostCount = StringTable.gf(1247162765);
				}
			}
		}
		catch (Exception ex)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247162757) + ex.Message, StringTable.gf(1247165086));
		}
	}
	/// <summary>
	/// Defaults are set first and kept for keys that are missing or empty. int.TryParse writes 0
	/// when it fails, so a non-empty unparsable value gives 0, not the default, for example an
	/// interval of "abc" becomes 0.
	/// </summary>
	private static void LoadSettings()
	{
		string text = string.Empty;
		PacketCaptureService.bufferSize = 8192;
		PacketCaptureService.reportInterval = 60;
		PacketCaptureService.quotaGigabytes = 100;
		PacketCaptureService.firstRun = true;
		PacketCaptureService.vmAction = (PacketCaptureService.checkMode = 0);
		PacketCaptureService.filter = string.Empty;
		PacketCaptureService.reportPrefix = StringTable.gf(1247162788);
		if (!File.Exists(PacketCaptureService.settingsFile))
		{
			// Without a settings file interfaceName is empty, and SelectDevice only matches an
			// interface whose name equals that.
			PacketCaptureService.reportDirectory = AppDomain.CurrentDomain.BaseDirectory + StringTable.gf(1247163986);
			PacketCaptureService.actionCommand = AppDomain.CurrentDomain.BaseDirectory + StringTable.gf(1247163977);
			PacketCaptureService.actionType = StringTable.gf(1247162514);
			PacketCaptureService.licenseKey = StringTable.gf(1247164012);
			PacketCaptureService.licenseName = StringTable.gf(1247162765);
			PacketCaptureService.interfaceName = string.Empty;
			PacketCaptureService.Log.Write(StringTable.gf(1247163904) + PacketCaptureService.settingsFile, StringTable.gf(1247165086));
		}
		else
		{
			PacketCaptureService.reportDirectory = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164122));
			if (PacketCaptureService.reportDirectory == string.Empty)
			{
				PacketCaptureService.reportDirectory = AppDomain.CurrentDomain.BaseDirectory + StringTable.gf(1247163986);
			}
			// A fixed prefix is put before the configured value, and SelectDevice compares the
			// whole string with each interface name.
			PacketCaptureService.interfaceName = StringTable.gf(1247164106) + IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164101));
			PacketCaptureService.licenseName = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164149));
			PacketCaptureService.licenseKey = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164131));
			if (PacketCaptureService.licenseKey == string.Empty)
			{
				PacketCaptureService.licenseKey = StringTable.gf(1247164012);
			}
			string text2 = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164051));
			if (text2 == string.Empty)
			{
				PacketCaptureService.licenseMode = 3;
			}
			else
			{
				int.TryParse(text2, out PacketCaptureService.licenseMode);
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164033));
			if (text != string.Empty)
			{
				int.TryParse(text, out PacketCaptureService.reportInterval);
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164075));
			if (text != string.Empty)
			{
				int.TryParse(text, out PacketCaptureService.bufferSize);
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164250));
			if (text != string.Empty)
			{
				int.TryParse(text, out PacketCaptureService.quotaGigabytes);
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164233));
			// The action setting is split at its first separator into type and command; without a
			// separator the default command and type are used.
			int num = text.IndexOf(StringTable.gf(1247162660));
			if (num != -1)
			{
				PacketCaptureService.actionType = text.Substring(0, num).Trim();
				PacketCaptureService.actionCommand = text.Substring(num + 1).Trim();
			}
			else
			{
				PacketCaptureService.actionCommand = AppDomain.CurrentDomain.BaseDirectory + StringTable.gf(1247163977);
				PacketCaptureService.actionType = StringTable.gf(1247162514);
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164285));
			if (text != string.Empty)
			{
				int.TryParse(text, out PacketCaptureService.vmAction);
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164263));
			if (text != string.Empty)
			{
				int.TryParse(text, out PacketCaptureService.checkMode);
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164171));
			if (text != string.Empty)
			{
				PacketCaptureService.filter = text.Trim();
			}
			text = IniFile.ReadValueFromFile(PacketCaptureService.settingsFile, StringTable.gf(1247164217));
			if (text != string.Empty)
			{
				// The prefix is trimmed, one string is removed and tabs become hyphens before it
				// goes into report file names.
				PacketCaptureService.reportPrefix = text.Trim().Replace(StringTable.gf(1247164667), string.Empty).Replace('\t', '-');
			}
		}
		PacketCaptureService.Log.Write(StringTable.gf(1247164201) + PacketCaptureService.interfaceName, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247164371) + PacketCaptureService.licenseName, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247164355) + PacketCaptureService.reportDirectory, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247164405) + PacketCaptureService.reportPrefix, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247164319) + PacketCaptureService.reportInterval.ToString(), StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247164347) + PacketCaptureService.quotaGigabytes.ToString(), StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247164320) + PacketCaptureService.actionType + StringTable.gf(1247162660) + PacketCaptureService.actionCommand, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163470) + PacketCaptureService.vmAction, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163498) + PacketCaptureService.checkMode, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163408) + PacketCaptureService.bufferSize.ToString(), StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163397) + PacketCaptureService.licenseKey, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163439) + PacketCaptureService.licenseMode.ToString(), StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163607) + PacketCaptureService.filter, StringTable.gf(1247165086));
	}
	/// <summary>
	/// A null device is logged and leaves deviceAddresses empty; otherwise each non-null address is
	/// logged and appended to deviceAddresses followed by a separator.
	/// </summary>
	private static void LogDevice(SharpPcap.LibPcap.LibPcapLiveDevice candidate)
	{
		PacketCaptureService.deviceAddresses = string.Empty;
		if (candidate == null)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247163647), StringTable.gf(1247165086));
			return;
		}
		PacketCaptureService.Log.Write(StringTable.gf(1247163622), StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163530) + candidate.Name, StringTable.gf(1247165086));
		PacketCaptureService.Log.Write(StringTable.gf(1247163527) + ((candidate.Interface.FriendlyName != null) ? candidate.Interface.FriendlyName.ToString() : StringTable.gf(1247163569)), StringTable.gf(1247165086));
		if (candidate.Addresses != null)
		{
			foreach (SharpPcap.LibPcap.PcapAddress current in candidate.Addresses)
			{
				if (current.Addr != null)
				{
					PacketCaptureService.Log.Write(StringTable.gf(1247163555) + current.Addr.ToString(), StringTable.gf(1247165086));
					PacketCaptureService.deviceAddresses = PacketCaptureService.deviceAddresses + current.Addr.ToString() + StringTable.gf(1247164991);
				}
			}
		}
		PacketCaptureService.Log.Write(StringTable.gf(1247163731), StringTable.gf(1247165086));
	}
	/// <summary>
	/// Logs each device in the LibPcap list until the first whose interface name equals
	/// interfaceName, which is kept; with no match firstRun is cleared so StartCapture2 returns
	/// false.
	/// </summary>
	private static void SelectDevice()
	{
		PacketCaptureService.deviceList = SharpPcap.LibPcap.LibPcapLiveDeviceList.Instance;
		PacketCaptureService.device = null;
		foreach (SharpPcap.LibPcap.LibPcapLiveDevice candidate in PacketCaptureService.deviceList)
		{
			PacketCaptureService.LogDevice(candidate);
			if (candidate.Interface.Name == PacketCaptureService.interfaceName)
			{
				PacketCaptureService.device = candidate;
				PacketCaptureService.Log.Write(StringTable.gf(1247163713) + PacketCaptureService.interfaceName, StringTable.gf(1247165086));
				break;
			}
		}
		if (PacketCaptureService.device == null)
		{
			PacketCaptureService.Log.Write(StringTable.gf(1247163749) + PacketCaptureService.interfaceName, StringTable.gf(1247165086));
			PacketCaptureService.firstRun = false;
		}
	}
}
