// Part of the host stand-ins in stubs/ (Hyper-V management API, PowerShell): reads hyperv.txt,
// the data file in the program's folder that describes the host both stand-ins answer for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class HostData
{
    public static string FilePath
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hyperv.txt"); }
    }

    /// <summary>
    /// One entry per line that is neither blank nor a '#' comment, its fields split at ';':
    /// switch;NAME  host;ADAPTER;MAC;SWITCH  vm;NAME;STATE  nic;VM;ADAPTER;MAC;SWITCH
    /// </summary>
    public static List<string[]> Read()
    {
        return File.ReadAllLines(FilePath)
            .Where(line => line.Trim() != "" && !line.TrimStart().StartsWith("#"))
            .Select(line => line.Split(';').Select(field => field.Trim()).ToArray())
            .ToList();
    }
}
