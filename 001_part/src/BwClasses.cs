using System;
using System.IO;
using System.Security.Cryptography;
using System.Collections;

// Simple tag class
internal sealed class HostEntry
{
    private string _protocolName;
    private ArrayList _protocolFilters;
    private int _defaultRoundSize;

    public HostEntry()
    {
        _protocolName = string.Empty;
        _protocolFilters = new ArrayList();
        _defaultRoundSize = -1;
    }

    public string GetName()
    {
        return _protocolName;
    }

    public void SetName(string name)
    {
        _protocolName = name;
    }

    /// <summary>
    /// Duplicate addresses are ignored, so an address is stored once per host.
    /// </summary>
    public void AddAddress(string filter)
    {
        if (_protocolFilters.IndexOf(filter) == -1)
        {
            _protocolFilters.Add(filter);
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so addresses must be stored in the same text form as
    /// the lookup value.
    /// </summary>
    public string GetNameForAddress(string name)
    {
        if (_protocolFilters.IndexOf(name) != -1)
        {
            // it belongs
            return _protocolName;
        }
        return string.Empty;
    }

    public int GetIndex()
    {
        return _defaultRoundSize;
    }

    public void SetIndex(int defRound)
    {
        _defaultRoundSize = defRound;
    }

    public ArrayList GetAddresses()
    {
        return _protocolFilters;
    }
}

// This class is thread-safe
internal sealed class HostRegistry
{
    private ArrayList _protocolLists;
    private Hashtable _protocolFilterTable;
    private Object _protocolObjectLock;

    public HostRegistry()
    {
        _protocolLists = new ArrayList();
        _protocolFilterTable = new Hashtable();
        _protocolObjectLock = new Object();
    }

    /// <summary>
    /// Entries are matched by name only. For a known name, the new addresses are merged in and the
    /// other fields of newList are dropped.
    /// </summary>
    public void RegisterHost(HostEntry newList)
    {
        HostEntry pList = null;

        lock(_protocolObjectLock)
        {
            foreach (HostEntry list in _protocolLists)
            {
                if (list.GetName() == newList.GetName())
                {
                    // found
                    pList = list;
                    break;
                }
            }
            if (null == pList)
            {
                // add enitre list
                _protocolLists.Add(newList);

                foreach (string filter in newList.GetAddresses())
                {
                    // When an address appears under two names, the last registration wins in the
                    // table, while LookupHostName returns the first entry in list order.
                    _protocolFilterTable[filter] = newList.GetName();
                }
            }
            else
            {
                // merge
                foreach (string filter in newList.GetAddresses())
                {
                    pList.AddAddress(filter);
                    _protocolFilterTable[filter] = newList.GetName();
                }
            }
        }
    }

    public  string LookupHostName(string ip)
    {
        string ret = string.Empty;

        lock(_protocolObjectLock)
        {
            foreach (object obj in _protocolLists)
            {
                ret = (obj as HostEntry).GetNameForAddress(ip);
                if (ret != string.Empty)
                {
                    break;
                }
            }
        }
        return ret;
    }

    public string GetHostName(string ip)
    {
        string ret = string.Empty;

        lock (_protocolObjectLock)
        {
            if (_protocolFilterTable.ContainsKey(ip))
            {
                ret = _protocolFilterTable[ip].ToString();
            }
        }

        return ret;
    }

    ////////////////////////////////////////////////////
    // simple table save
    public void SaveHosts()
    {
        string filetosave = "protocollists.txt";
        HostEntry tptl = null;
        string thestring = string.Empty;

        // Overwrites protocollists.txt in the working directory, one "name:addr,addr" line per
        // host, holding the lock so no registration changes the list meanwhile.
        lock (_protocolObjectLock)
        using (StreamWriter streamOut = new StreamWriter(filetosave))
        {
            foreach (object ol in this._protocolLists)
            {
                tptl = (HostEntry)ol;

                thestring = tptl.GetName() + ":";

                foreach (string filter in tptl.GetAddresses())
                {
                    thestring = thestring + filter + ",";
                }
                // Drops the trailing comma; for a host with no addresses it drops the colon
                // instead.
                streamOut.WriteLine(thestring.Substring(0, thestring.Length - 1));
            }
        }        
    }

    /////////////////
    // Get         //
    /////////////////
    public ArrayList GetHostEntries()
    {
        // Returns the live list, so callers that enumerate it do so without the lock.
        return _protocolLists;
    }
}
