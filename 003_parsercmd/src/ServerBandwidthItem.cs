/*
 * Plain record of one server's totals for one kind and date, per ARP, TCP, UDP, ICMP and IGMP
 * protocol.
 */
using System;

namespace parsercmd
{
    class ServerBandwidthItem
    {
        public string Server = "";
        public string Kind = "";
        public DateTime Date;

        public long TotalArp;
        public long TotalTcp;
        public long TotalUdp;
        public long TotalIcmp;
        public long TotalIgmp;
    }
}
