/*
 * HostEntry pairs a host name with a list of addresses that holds each string once. HostRegistry
 * keeps those entries in a list plus a hashtable from address to name, with both guarded by one
 * lock. Registration matches entries by name and merges the addresses into the match. Name lookups
 * go either through a scan of the list or through the hashtable, and SaveHosts writes the list out
 * as text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;

// Simple tag class
internal sealed class HostEntry
{
    private string _name;
    private ArrayList _addresses;
    private int _index;

    public HostEntry()
    {
        _name = string.Empty;
        _addresses = new ArrayList();
        // Stays -1 until SetIndex assigns a value.
        _index = -1;
    }

    public string GetName()
    {
        return _name;
    }

    public void SetName(string name)
    {
        _name = name;
    }

    public void AddAddress(string address)
    {
        // IndexOf compares with string equality, so adding the same address twice keeps one copy.
        if (_addresses.IndexOf(address) == -1)
        {
            _addresses.Add(address);
        }
    }

    public string GetNameForAddress(string address)
    {
        if (_addresses.IndexOf(address) != -1)
        {
            // it belongs
            return _name;
        }
        // An empty result means the address is not in this entry; LookupHostName relies on that to
        // keep scanning.
        return string.Empty;
    }

    public int GetIndex()
    {
        return _index;
    }

    public void SetIndex(int index)
    {
        _index = index;
    }

    public ArrayList GetAddresses()
    {
        return _addresses;
    }
}

// This class is thread-safe
internal sealed class HostRegistry
{
    private ArrayList _hosts;
    private Hashtable _addressTable;
    private Object _lock;

    public HostRegistry()
    {
        _hosts = new ArrayList();
        _addressTable = new Hashtable();
        _lock = new Object();
    }

    /// <summary>
    /// Entries are matched by name only. For a known name, the new addresses are merged in and the
    /// other fields of newEntry are dropped.
    /// </summary>
    public void RegisterHost(HostEntry newEntry)
    {
        HostEntry entry = null;

        lock(_lock)
        {
            foreach (HostEntry host in _hosts)
            {
                if (host.GetName() == newEntry.GetName())
                {
                    // found
                    entry = host;
                    break;
                }
            }
            if (null == entry)
            {
                // add enitre list
                _hosts.Add(newEntry);

                foreach (string address in newEntry.GetAddresses())
                {
                    // The table maps each address to the last name registered with it: if host A
                    // registers X and then host B does, GetHostName(X) gives B, while
                    // LookupHostName(X), scanning in list order, still gives A.
                    _addressTable[address] = newEntry.GetName();
                }
            }
            else
            {
                // merge
                foreach (string address in newEntry.GetAddresses())
                {
                    entry.AddAddress(address);
                    _addressTable[address] = newEntry.GetName();
                }
            }
        }
    }

    public  string LookupHostName(string address)
    {
        string ret = string.Empty;

        lock(_lock)
        {
            foreach (object obj in _hosts)
            {
                // Returns the name of the first entry in registration order that lists the
                // address, or an empty string when none does.
                ret = (obj as HostEntry).GetNameForAddress(address);
                if (ret != string.Empty)
                {
                    break;
                }
            }
        }
        return ret;
    }

    public string GetHostName(string address)
    {
        string ret = string.Empty;

        lock (_lock)
        {
            if (_addressTable.ContainsKey(address))
            {
                ret = _addressTable[address].ToString();
            }
        }

        return ret;
    }

    ////////////////////////////////////////////////////
    // simple table save
    public void SaveHosts()
    {
        string filetosave = "protocollists.txt";
        HostEntry host = null;
        string line = string.Empty;

        // Overwrites protocollists.txt in the working directory, one "name:addr,addr" line per
        // host, holding the lock so no registration changes the list meanwhile.
        lock (_lock)
        using (StreamWriter streamOut = new StreamWriter(filetosave))
        {
            foreach (object ol in this._hosts)
            {
                host = (HostEntry)ol;

                line = host.GetName() + ":";

                foreach (string address in host.GetAddresses())
                {
                    line = line + address + ",";
                }
                // Substring drops the trailing comma, or the colon when a host has no addresses:
                // "srv:a,b," becomes "srv:a,b" and "srv:" becomes "srv".
                streamOut.WriteLine(line.Substring(0, line.Length - 1));
            }
        }        
    }

    /////////////////
    // Get         //
    /////////////////
    public ArrayList GetHostEntries()
    {
        // Returns the registry's own list rather than a copy; TrafficReport walks it to create one
        // tally per host.
        return _hosts;
    }
}
