/*
 * Holds one parsed packet's fields, filled in two steps: Assign sets the capture data, then
 * ResolveNames looks both MAC strings up in a HostRegistry. ToString writes the fields
 * tab-separated, in the column order of TrafficReport's log header.
 */
using System;
using System.Text;

internal sealed class PacketRecord
{
    public DateTime Timestamp;

    public string SourceName;
    public string DestinationName;
    public string Protocol;

    public string SourceMac;
    public string DestinationMac;
    private string SrcIp;
    private string DstIp;

    private int SrcPort;
    private int DstPort;
    public long Length;
    public int ProtocolCode; // arp, tcp, udp, icmp, igmp

    public PacketRecord()
    {
        Timestamp = DateTime.Now;
        SourceName = DestinationName = Protocol = SourceMac = DestinationMac = SrcIp = DstIp = string.Empty;
        // ProtocolCode is not set here, so it reads 0 until Assign runs.
        Length = SrcPort = DstPort = 0;
    }

    // one phase initialization
    public void Assign(DateTime arrivalTime, string protocol, string srcmac, string dstmac, string ipSrc, string ipDst, int srcPort,
        int dstPort, long length, int type){

        Timestamp = arrivalTime;
        Protocol = protocol;
        SourceMac = srcmac;
        DestinationMac = dstmac;
        SrcIp = ipSrc;
        DstIp = ipDst;
        SrcPort = srcPort;
        DstPort = dstPort;
        Length = length;
        ProtocolCode = type;
    }

    //second phase initialization - name resolution (if the mac is known.)
    public void ResolveNames(HostRegistry manager)
    {
        // lookup in the host table gives the hostname
        // of a known mac address, else it stays empty
        SourceName = manager.GetHostName(SourceMac);
        // Names resolve only when the registry holds the MAC text exactly as
        // PhysicalAddress.ToString writes it; otherwise GetHostName returns an empty string.
        DestinationName = manager.GetHostName(DestinationMac);
    }

    public override string ToString()
    {
        StringBuilder strBuilder = new StringBuilder();
        // The value is converted with ToUniversalTime before formatting; hh with tt gives a
        // 12-hour clock with an AM/PM marker.
        strBuilder.Append(Timestamp.ToUniversalTime().ToString("MM/dd/yyyy hh:mm:ss.fff tt") + "\t");
        
        strBuilder.Append(SourceName + "\t" + DestinationName + "\t");
        strBuilder.Append(Protocol + "\t" + SourceMac + "\t" + DestinationMac + "\t");
        strBuilder.Append(SrcIp + "\t" + DstIp + "\t");
        strBuilder.Append(SrcPort + "\t" + DstPort + "\t");
        strBuilder.Append(Length.ToString());

        return strBuilder.ToString();
    }
}
