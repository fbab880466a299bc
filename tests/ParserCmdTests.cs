/*
 * Runs parsercmd.exe under mono as a child process in a new temporary folder, and checks its
 * console output and the report files it leaves under reports there. The constructor writes three
 * daily logs named bw plus day, month and two-digit year. Each log line is tab-separated: VM name,
 * direction, time and per-protocol byte counts. Each test passes date, folder, format and layout
 * switches and then reads the reports back in name order.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Runs parsercmd.exe as its users do, in a folder of log files made for each test.
/// </summary>
public class ParserCmdTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "parsercmd-" + Guid.NewGuid().ToString("N"));

    public ParserCmdTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        // vm1 receives 3 MiB and sends 1 MiB a day, vm2 the other way round; one line per
        // protocol split so every column is summed.
        foreach (string day in new[] { "011226", "021226", "041226" })
        {
            // Per day, vm1 inputs sum to 1048576+1048576+524288+262144+262144+1048576 = 4194304,
            // its output is 1048576 and its total 5242880. For vm2 the figures are 1048576,
            // 3145728 and 4194304.
            WriteLog("logs", "bw" + day + ".log",
                "vm1\tinput\t01:00\tARP:1048576\tTCP:1048576\tUDP:524288\tICMP:262144\tIGMP:262144",
                "vm1\tinput\t02:00\tARP:0\tTCP:1048576\tUDP:0\tICMP:0\tIGMP:0",
                "vm1\toutput\t01:00\tARP:0\tTCP:1048576\tUDP:0\tICMP:0\tIGMP:0",
                "vm2\tinput\t01:00\tARP:0\tTCP:1048576\tUDP:0\tICMP:0\tIGMP:0",
                "vm2\toutput\t01:00\tARP:0\tTCP:3145728\tUDP:0\tICMP:0\tIGMP:0");
        }
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    private void WriteLog(string folder, string name, params string[] lines)
    {
        // CRLF separates the lines, and one more CRLF ends the file.
        File.WriteAllText(Path.Combine(dir, folder, name), string.Join("\r\n", lines) + "\r\n");
    }

    private string Run(string arguments)
    {
        // The assembly path is quoted so that spaces in the base folder survive, while the
        // arguments pass through as given.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parsercmd.exe") + "\" " + arguments);
        info.WorkingDirectory = dir;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        // MONO_IOMAP=all makes mono ignore case in file paths and accept backslashes.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process process = Process.Start(info))
        {
            // All output is read before WaitForExit, so a full pipe cannot stall the child while
            // the parent waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    private string[] Reports(string pattern)
    {
        // Sorting by name puts vm1's report before vm2's. The call throws if the reports folder
        // does not exist.
        return Directory.GetFiles(Path.Combine(dir, "reports"), pattern).OrderBy(f => f).ToArray();
    }

    [Fact]
    public void Help_WithoutArgumentsOrWithH_ShowsUsageAndStops()
    {
        foreach (string arguments in new[] { "", "-h" })
        {
            string output = Run(arguments);
            Assert.Contains("USAGE:", output);
            Assert.DoesNotContain("Found logs", output);
        }
    }

    [Fact]
    public void HtmlAll_ShowsEachServersDailyRowsAndTotal()
    {
        string output = Run("-s=01-12-2026 -e=04-12-2026 -a=logs");

        Assert.Contains("Done", output);
        string html = File.ReadAllText(Reports("report-html-all-*.html").Single());
        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("<h2>vm1</h2>", html);
        Assert.Contains("<h2>vm2</h2>", html);
        // These rows are vm1's daily sums and vm2's daily sums from the constructor, with dates
        // shown as day, month and two-digit year.
        Assert.Contains("<tr><td>02-12-26</td><td>4194304</td><td>1048576</td><td>5242880</td></tr>", html);
        Assert.Contains("<tr><td>04-12-26</td><td>1048576</td><td>3145728</td><td>4194304</td></tr>", html);
        // Totals over the three days: vm1 3 × 5 MiB = 15, vm2 3 × 4 MiB = 12.
        Assert.Contains("15.00 mega", html);
        Assert.Contains("12.00 mega", html);
    }

    [Fact]
    public void HtmlSeparate_WritesOneFilePerServer()
    {
        // Renaming the folder checks that the -a value is used rather than a fixed name.
        Directory.Move(Path.Combine(dir, "logs"), Path.Combine(dir, "bw-logs"));
        Run("-s=01-12-2026 -e=04-12-2026 -l=reports -a=bw-logs -r=separate");

        string[] files = Reports("report-html-*.html");
        Assert.Equal(2, files.Length);
        Assert.Contains("report-html-vm1-", files[0]);
        string vm1 = File.ReadAllText(files[0]);
        Assert.Contains("<h2>vm1</h2>", vm1);
        Assert.DoesNotContain("vm2", vm1);
    }

    [Fact]
    public void Csv_AllAndSeparate_InTheGivenUnit()
    {
        Run("-s=01-12-2026 -e=04-12-2026 -a=logs -f=csv -u=kilo");
        string[] all = File.ReadAllLines(Reports("report-csv-all-*.csv").Single());
        Assert.Equal("VDS;Date;Input(kilo);Output(kilo);Total(kilo)", all[0]);
        // In kilo, 4194304 / 1024 = 4096. The six rows run vm1's three days, then vm2's, so all[6]
        // is vm2's last day.
        Assert.Equal("vm1;01-12-2026;4096;1024;5120", all[1]);
        Assert.Equal("vm2;04-12-2026;1024;3072;4096", all[6]);

        Run("-s=01-12-2026 -e=04-12-2026 -a=logs -f=csv -r=separate -u=giga");
        string[] vm2 = File.ReadAllLines(Reports("report-csv-vm2-*.csv").Single());
        // Every value stays below 1 GiB, for example 3145728 / 2^30 ≈ 0.003, so each appears as 0.
        Assert.Equal(new[] { "VDS;Date;Input(giga);Output(giga);Total(giga)", "vm2;01-12-2026;0;0;0", "vm2;02-12-2026;0;0;0", "vm2;04-12-2026;0;0;0" }, vm2);
        Assert.Single(Reports("report-csv-vm1-*.csv"));
    }

    [Fact]
    public void Png_AllAndSeparate_DrawsCharts()
    {
        Run("-s=01-12-2026 -e=04-12-2026 -a=logs -f=png");
        Run("-s=01-12-2026 -e=04-12-2026 -a=logs -f=png -r=separate");

        string[] files = Reports("report-png-*.png");
        // One combined chart plus one chart each for vm1 and vm2.
        Assert.Equal(3, files.Length);
        Assert.Contains(files, f => f.Contains("report-png-all-"));
        Assert.Contains(files, f => f.Contains("report-png-vm2-"));
        foreach (string file in files)
        {
            using (Image image = Image.FromFile(file))
            {
                Assert.Equal(640, image.Width);
                Assert.Equal(480, image.Height);
            }
        }
    }

    [Fact]
    public void LogFolder_FromOptionIni_AndOnlyFilesInRange()
    {
        Directory.CreateDirectory(Path.Combine(dir, "other"));
        // No -a is given, so the log folder has to come from option.ini in the working directory.
        File.WriteAllText(Path.Combine(dir, "option.ini"), "LogFolder=" + Path.Combine(dir, "other") + "\r\n");
        WriteLog("other", "bw031226.log", "vm3\tinput\t01:00\tARP:0\tTCP:1048576\tUDP:0\tICMP:0\tIGMP:0");
        WriteLog("other", "bw051226.log", "vm4\tinput\t01:00\tARP:0\tTCP:1048576\tUDP:0\tICMP:0\tIGMP:0");
        WriteLog("other", "bwnotes.log", "x");

        // Only bw031226 falls within 1 to 4 December. bw051226 lies after the end date, and
        // bwnotes names no date and must not cause an error.
        string output = Run("-s=01-12-2026 -e=04-12-2026 -f=csv");

        Assert.Contains("Found logs: 1", output);
        Assert.DoesNotContain("Error", output);
        string[] csv = File.ReadAllLines(Reports("report-csv-all-*.csv").Single());
        // 1048576 bytes is 1 in mega, and vm3 has no output.
        Assert.Equal(new[] { "VDS;Date;Input(mega);Output(mega);Total(mega)", "vm3;03-12-2026;1;0;1" }, csv);
    }

    [Fact]
    public void BadOrMissingDate_StopsBeforeAnyReport()
    {
        // The first run names a day that does not exist, and the second lacks -e.
        foreach (string arguments in new[] { "-s=31-02-2026 -e=04-12-2026 -a=logs", "-s=01-12-2026 -a=logs" })
        {
            string output = Run(arguments);
            Assert.DoesNotContain("Found logs", output);
            Assert.DoesNotContain("Done", output);
        }
        // The reports folder is expected to exist and hold no files.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "reports")));
    }
}
