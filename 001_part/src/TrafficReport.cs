/*
 * Keeps one HostTally per host name, seeded from the registry plus an "unknown" entry, and a
 * growing tab-separated log text. AddRecord resolves a record's names and picks the host it is
 * counted under. It adds missing tallies from the registry when needed. Then, under one lock, it
 * adds the record to that tally and logs it if the host matches the filter.
 */
using System;
using System.Collections;
using System.Text;

// This class IS thread-safe
internal sealed class TrafficReport
{
    /// <summary>
    /// Maps host name to HostTally; the "unknown" key is created in the constructor, and
    /// ResetTallies keeps every key.
    /// </summary>
    public Hashtable tallies;
    private HostRegistry _hosts; //<--- our known hosts
    private Object _roundsObjectLock;
    private StringBuilder _builtStr;
    private int _binTime;

    public TrafficReport(HostRegistry manager, int binTime)
    {
        _roundsObjectLock = new Object();
        _binTime = binTime;

        this._hosts = manager;
        tallies = new Hashtable();

        // setup our corresponding tally per host.
        foreach (HostEntry host in this._hosts.GetHostEntries())
        {
            HostTally tally = new HostTally(binTime);

            tally.HostName = host.GetName();

            tallies[host.GetName()] = tally;
        }
        HostTally unknownTally = new HostTally(binTime);
        unknownTally.HostName = "unknown";

        tallies["unknown"] = unknownTally;

        _builtStr = new StringBuilder(1000);
        _builtStr.AppendLine("Timestamp\tSrcName\tDstName\tProtocol\tSrcMac\tDstMac\tSrcIP\tDstIP\tSrcPort\tDstPort\tLength");
    }

    /// <summary>
    /// Adds tallies for hosts registered after construction; existing tallies are left alone.
    /// </summary>
    private void CheckNewList()
    {
        HostTally tally = null;

        lock (_roundsObjectLock)
        {
            foreach (HostEntry host in _hosts.GetHostEntries())
            {
                if (!tallies.ContainsKey(host.GetName()))
                {
                    // add it
                    tally = new HostTally(_binTime);
                    tally.HostName = host.GetName();

                    tallies[host.GetName()] = tally;
                }
            }
        }
    }

    public string GetText()
    {
        lock (_roundsObjectLock)
        {
            return _builtStr.ToString();
        }
    }

    public void AddRecord(PacketRecord packet, string filter)
    {
        packet.ResolveNames(this._hosts);

        // The source name wins: a packet from host A to host B counts under A, and only a packet
        // from an unresolved MAC to B counts under B.
        string hostName = (packet.SourceName == string.Empty) ? packet.DestinationName : packet.SourceName;

        if (hostName == string.Empty)
        {
            // we don't know the host for this packet
            hostName = "unknown";
        }

        if (!tallies.ContainsKey(hostName))
        {
            // New host, no tally created yet
            CheckNewList();
        }

        lock (_roundsObjectLock)
        {

            (tallies[hostName] as HostTally).AddToArray(packet);

            // The filter is trimmed and compared case-insensitively, so " Server " matches a host
            // named "server"; the tally is updated whatever the filter.
            if (filter != string.Empty)
            {
                // a host is selected for logging
                if (hostName.Equals(filter.Trim(),StringComparison.OrdinalIgnoreCase))
                {
                    // the packet belongs to the selected host
                    _builtStr.AppendLine(packet.ToString());
                }
            }
        }
    }

    public long GetTallyCount()
    {
        int ret = 0;
        lock (_roundsObjectLock)
        {
            ret = tallies.Count;
        }
        return ret;
    }

    public void ResetTallies()
    {
        lock (_roundsObjectLock)
        {
            foreach (string s in tallies.Keys)
            {
                (tallies[s] as HostTally).Clear();
            }
        }
    }

    public override string ToString()
    {
        HostTally p = null;
        StringBuilder ret = new StringBuilder();

        lock (_roundsObjectLock)
        {
            // Hashtable enumeration order is unspecified, so host blocks may appear in any order.
            foreach (DictionaryEntry entry in tallies)
            {
                p = entry.Value as HostTally;

                ret.Append(p.ToString());

                ret.AppendLine();
            }
        }
        return ret.ToString();
    }
}
