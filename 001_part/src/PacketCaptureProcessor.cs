/*
 * Buffers raw captures in a pending queue until it fills or Flush is called. Flush then hands that
 * whole queue over as the ready queue, starts a fresh one and signals the optional event.
 * ProcessPending drains the ready queue, turning each packet PacketDotNet can parse into a
 * PacketRecord tagged with a protocol code. It passes each record, with the current filter, to a
 * TrafficReport built over the shared HostRegistry. Each queue has its own lock, and the swap in
 * Flush takes both. SummarizeTotals adds up each host's CounterMatrix rounds for a chosen row and
 * protocol column.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal sealed class PacketCaptureProcessor
{
    private Queue<SharpPcap.RawCapture> _firstPacketsQueue;
    private object _firstPacketQueueLock;

    private Queue<SharpPcap.RawCapture> _secondPacketQueue;
    private object _secondPacketQueueLock;
    private HostRegistry _hosts;

    private TimeSpan _utcOffset;

    private TrafficReport _report;
    private System.Threading.AutoResetEvent _packetsEvent;

    /// <summary>
    /// The constructor always replaces this initial 8 with packetQueueSize.
    /// </summary>
    private int _packetQueueSize = 8;
    private string _filter = string.Empty;

    public PacketCaptureProcessor(HostRegistry hosts, int binOfTime = 10, System.Threading.AutoResetEvent providedEvent = null, int packetQueueSize = 65535)
    {
        _packetQueueSize = packetQueueSize;
        // Local time minus UTC, read once here; every arrival time gets this same offset added,
        // e.g. two hours at UTC+2, even if the local offset later changes.
        _utcOffset = DateTime.Now - DateTime.UtcNow;
        _secondPacketQueue = null;
        this._hosts = hosts;

        _firstPacketQueueLock = new object();
        _secondPacketQueueLock = new object();

        // The extra slot is only initial capacity; the queue still grows past it.
        _firstPacketsQueue = new Queue<SharpPcap.RawCapture>(_packetQueueSize + 1);

        _report = new TrafficReport(hosts, binOfTime);

        _packetsEvent = providedEvent;

        _filter = string.Empty;
    }

    public string GetFilter()
    {
        return _filter;
    }

    public void SetFilter(string filter)
    {
        _filter = filter;
    }

    public string GetReportText()
    {
        return _report.GetText();
    }

    public void Enqueue(SharpPcap.RawCapture packet)
    {
        lock (_firstPacketQueueLock)
        {
            _firstPacketsQueue.Enqueue(packet);
        }

        // hand the full queue over
        // once the ready queue is empty
        if (GetPendingCount() >= _packetQueueSize)
        {
            // While the ready queue still holds packets, the pending queue keeps growing past the
            // limit and each later Enqueue checks again. With the default of 65535, the 65535th
            // packet triggers the handover if the ready queue is empty.
            if (GetReadyCount() == 0)
            {
                Flush(false);
            }
        }
    }

    public void Flush(bool flush)
    {
        lock (_firstPacketQueueLock)
        {
            // With flush set to true, an empty pending queue is handed over too, which still sets
            // the event.
            if (_firstPacketsQueue.Count != 0 || flush)
            {
                // the first queue has packets in it // or we are flushing!!
                lock (_secondPacketQueueLock)
                {
                    // swap our queues
                    _secondPacketQueue = _firstPacketsQueue;
                }
                // _packetsEvent is null unless a handle was passed to the constructor; then the
                // caller drains the queue itself and nothing is signalled.
                _packetsEvent?.Set();

                // The replacement is created while the first lock is still held, so Enqueue never
                // adds to the queue that was just handed over.
                _firstPacketsQueue = new Queue<SharpPcap.RawCapture>(_packetQueueSize + 1);
            }
        }
    }

    private SharpPcap.RawCapture DequeueFromSecondPacketQueue()
    {
        SharpPcap.RawCapture ret = null;

        lock (_secondPacketQueueLock)
        {
            // Null before the first Flush and whenever the ready queue is empty.
            if (null != _secondPacketQueue && _secondPacketQueue.Count != 0)
            {
                ret = _secondPacketQueue.Dequeue();
            }
        }

        return ret;
    }

    private PacketRecord ProcessPacket()
    {
        // This is null once the ready queue is empty; ParsePacket then throws and the catch turns
        // that into null.
        SharpPcap.RawCapture rawPacket = DequeueFromSecondPacketQueue();

        string sourceMac = string.Empty;
        string destMac = string.Empty;

        PacketDotNet.Packet parsedPacket = null;

        try
        {
            parsedPacket = PacketDotNet.Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data);
        }
        catch (Exception)
        {
            parsedPacket = null;
        }

        if (null == parsedPacket)
        {
            // if we get any exception, we don't need to continue with parsed packets
            // -- best to continue parsing packets silently
            return null;
        }

        PacketRecord newStatPacket = new PacketRecord();

        // Get source and destination mac address
        DateTime arrivalTime = rawPacket.Timeval.Date + _utcOffset;

        // Only Ethernet frames supply MACs; for other link layers both stay empty strings.
        PacketDotNet.EthernetPacket ethernetPacket = parsedPacket as PacketDotNet.EthernetPacket;

        if (null != ethernetPacket)
        {
            sourceMac = ethernetPacket.SourceHardwareAddress.ToString();
            destMac = ethernetPacket.DestinationHardwareAddress.ToString();
        }

        // Handle multiple cases
        PacketDotNet.TcpPacket tcpPacket = parsedPacket.Extract<PacketDotNet.TcpPacket>();
        // The checks run in a fixed order and the first layer found wins: TCP, ICMPv4, ICMPv6,
        // ARP, UDP, IGMP. The last argument of each Assign is the protocol code, which is the
        // CounterMatrix column: ARP 0, TCP 1, UDP 2, ICMP 3, IGMP 4.
        if (null != tcpPacket)
        {
            // TCP Case
            PacketDotNet.IPPacket ipOutPacket = (PacketDotNet.IPPacket)tcpPacket.ParentPacket;
            // Length is the TCP segment's own bytes, header and payload, so the Ethernet and IP
            // headers are not counted.
            newStatPacket.Assign(arrivalTime, "TCP", sourceMac, destMac, ipOutPacket.SourceAddress.ToString(),
            ipOutPacket.DestinationAddress.ToString(), tcpPacket.SourcePort, tcpPacket.DestinationPort,
            tcpPacket.BytesSegment.Length, 1);

            return newStatPacket;
        }

        PacketDotNet.IcmpV4Packet icmpv4Packet = parsedPacket.Extract<PacketDotNet.IcmpV4Packet>();
        // ICMP records carry no IP addresses or ports, and their code 3 is the column
        // CounterMatrix prints as OTHER.
        if (null != icmpv4Packet)
        {
            // ICMPv4 case
            newStatPacket.Assign(arrivalTime, "ICMP", sourceMac, destMac, string.Empty,
            string.Empty, 0, 0, icmpv4Packet.Data.Length, 3);

            return newStatPacket;
        }

        PacketDotNet.IcmpV6Packet icmpv6Packet = parsedPacket.Extract<PacketDotNet.IcmpV6Packet>();
        if (null != icmpv6Packet)
        {
            // ICMPv6 case
            newStatPacket.Assign(arrivalTime, "ICMP", sourceMac, destMac, string.Empty,
            string.Empty, 0, 0, icmpv6Packet.BytesSegment.Length, 3);

            return newStatPacket;
        }

        PacketDotNet.ArpPacket arpPacket = parsedPacket.Extract<PacketDotNet.ArpPacket>();
        // ARP has no IP header, so the sender and target protocol addresses from the ARP body fill
        // the IP fields.
        if (null != arpPacket)
        {
            // ARP Packet case
            newStatPacket.Assign(arrivalTime, "ARP", sourceMac, destMac, arpPacket.SenderProtocolAddress.ToString(),
            arpPacket.TargetProtocolAddress.ToString(), 0, 0, arpPacket.BytesSegment.Length, 0);

            return newStatPacket;
        }

        PacketDotNet.UdpPacket udpPacket = parsedPacket.Extract<PacketDotNet.UdpPacket>();
        if (null != udpPacket)
        {
            // UDP packet case
            PacketDotNet.IPPacket ipOutPacket = (PacketDotNet.IPPacket)udpPacket.ParentPacket;
            newStatPacket.Assign(arrivalTime, "UDP", sourceMac, destMac, ipOutPacket.SourceAddress.ToString(),
            ipOutPacket.DestinationAddress.ToString(), udpPacket.SourcePort, udpPacket.DestinationPort,
            udpPacket.BytesSegment.Length, 2);

            return newStatPacket;
        }

        PacketDotNet.IgmpV2Packet igmpPacket = parsedPacket.Extract<PacketDotNet.IgmpV2Packet>();
        if (null != igmpPacket)
        {
            // IGMP Case
            PacketDotNet.IPPacket ipOutPacket = (PacketDotNet.IPPacket)igmpPacket.ParentPacket;

            newStatPacket.Assign(arrivalTime, "IGMP", sourceMac, destMac, ipOutPacket.SourceAddress.ToString(),
            ipOutPacket.DestinationAddress.ToString(), 0, 0, igmpPacket.BytesSegment.Length, 4);

            return newStatPacket;
        }

        // Packets of any other protocol also return null; ProcessPending skips them and goes on
        // while the ready queue holds packets.
        return null;
    }

    public void ProcessPending()
    {
        // while we have packets to process
        PacketRecord newStatPacket = ProcessPacket();

        // A null record alone does not end the loop, because unparsed or unhandled packets also
        // give null; the loop stops only when a null comes with an empty ready queue. For a ready
        // queue of TCP, unhandled, UDP, the loop adds two records, then gets null with a count of
        // 0 and exits.
        while (null != newStatPacket || GetReadyCount() != 0)
        {
            if (null != newStatPacket)
            {
                // _filter is read on every pass, so a SetFilter call takes effect from the next
                // record.
                _report.AddRecord(newStatPacket, _filter);
            }
            newStatPacket = ProcessPacket();
        }
    }

    public long GetPendingCount()
    {
        long ret = 0;

        lock (_firstPacketQueueLock)
        {
            ret = _firstPacketsQueue.Count;
        }

        return ret;
    }

    public long GetReadyCount()
    {
        long ret = 0;

        lock (_secondPacketQueueLock)
        {
            if (null != _secondPacketQueue)
            {
                // Stays 0 until the first Flush creates a ready queue.
                ret = _secondPacketQueue.Count;
            }
        }

        return ret;
    }

    public override string ToString()
    {
        return _report.ToString();
    }

    public void ClearTallies()
    {
        _report.ResetTallies();
    }

    /// <summary>
    /// sd picks row 0 or 1, or -1 for both rows; pType picks column 0 to 4, or -1 for all five
    /// columns. Other values index outside the 2-by-5 array and throw.
    /// </summary>
    public List<TrafficTotal> SummarizeTotals(int sd, int pType)
    {
        List<TrafficTotal> totals = null;
        HostTally tally = null;
        CounterMatrix round = null;

        // First we setup our new statistics object
        if (_report.tallies.Keys.Count > 0)
        {
            totals = new List<TrafficTotal>();
        }
        else
        {
            // Callers get null rather than an empty list when the report has no tallies.
            return null;
        }

        // Second we retrieve the tally of every host
        // The keys are copied first, so a tally that AddRecord adds meanwhile cannot break the loop.
        foreach (string key in new ArrayList(this._report.tallies.Keys))
        {
            TrafficTotal newStat = new TrafficTotal();
            tally = _report.tallies[key] as HostTally;

            newStat.Host = key;
            newStat.Row = sd;
            newStat.Column = pType;

            // Totals add up over every round of the tally: with sd -1 and pType 1, one round
            // holding [0,1]=3 and [1,1]=2 and another holding [0,1]=1 and [1,1]=0 give a Total of
            // 6.
            for (int i = 0; i < tally.GetRoundsCount(); i++)
            {
                round = tally.GetRound(i);

                if (-1 != pType)
                {
                    if (sd != -1)
                    {
                        newStat.Total += round.Counts[sd, pType];
                    }
                    else
                    {
                        // Getting src&dst value for a protocol type
                        newStat.Total += round.Counts[0, pType] + round.Counts[1, pType];
                    }
                }
                else
                {
                    if (sd != -1)
                    {
                        // total of the row over every type
                        for (int j = 0; j < 5; j++)
                        {
                            newStat.Total += round.Counts[sd, j];
                        }

                    }
                    else
                    {
                        for (int j = 0; j < 5; j++)
                        {
                            newStat.Total += round.Counts[0, j] + round.Counts[1, j];
                        }
                    }
                }
            }

            totals.Add(newStat);
        }
        return totals;
    }
}
