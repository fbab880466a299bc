/*
 * Reads command-line options, finds bandwidth log files whose names carry a date inside the
 * requested range, sums their per-protocol traffic per server and day, and writes the result as
 * HTML, PNG or CSV reports. Main runs the steps in a fixed order, and the steps pass data only
 * through the static fields. GetCmdArg fills the options, dates and unit_size. GetLogFiles fills
 * log_files, ParseFiles turns it into traffic and then groupped_traffic, and the report methods
 * only read groupped_traffic. Each step assumes the earlier ones have run, so reordering the calls
 * in Main leaves lists null or unit_size at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using Ader.TemplateEngine;

namespace parsercmd
{
    class Program
    {
        /// <summary>
        /// Folder searched for *.log files, taken from the -a switch or from GetIni.
        /// </summary>
        static string path_log = "";
        /// <summary>
        /// Collects messages from GetCmdArg and GetLogFiles, each ended by CRLF; ShowInfo prints
        /// whatever has gathered.
        /// </summary>
        static string error_msg = "";
        /// <summary>
        /// Raw texts of -s and -e; GetCmdArg succeeds only when both are non-empty and parse as
        /// dates.
        /// </summary>
        private static string opt_date_begin = "";
        private static string opt_date_end = "";
        /// <summary>
        /// These defaults apply when a switch is absent, and GetCmdArg also falls back to some of
        /// them when a value is not recognized.
        /// </summary>
        private static string opt_data_format = "html";
        private static string opt_report = "all";
        private static string opt_path_report = "reports";
        private static string opt_path_logs = "";
        private static string opt_unit = "mega";
        private static List<FileInfoBw> log_files;
        /// <summary>
        /// Set only by a successful GetCmdArg, each to midnight of the given day, and used in
        /// GetLogFiles as inclusive bounds for file dates.
        /// </summary>
        private static DateTime opt_begin;
        private static DateTime opt_end;
        /// <summary>
        /// Binary multiples of a byte: 1024, 1024 squared and 1024 cubed.
        /// </summary>
        private const long UNIT_KILO = 1024;
        private const long UNIT_MEGA = 1048576;
        private const long UNIT_GIGA = 1073741824;
        /// <summary>
        /// Stays zero until GetCmdArg picks a unit; it is the divisor of every reported value, so
        /// reports can only run after GetCmdArg has set it.
        /// </summary>
        private static long unit_size = 0;
        /// <summary>
        /// One entry per server, traffic direction and log file, built by the first stage of
        /// ParseFiles.
        /// </summary>
        private static List<ServerBandwidthItem> traffic;
        /// <summary>
        /// One entry per server and day with input and output byte totals, ordered by server and
        /// then date; the per-server reports depend on rows of one server being adjacent.
        /// </summary>
        private static List<ServerGrouppedItem> groupped_traffic;

        static void Main(string[] args)
        {
            Console.WriteLine("ParserCmd 2.0 - www.TorraRex.example");
            Console.WriteLine("This program can parse log files created by Hyper-V Bandwidth Meter 2.x");
            Console.WriteLine("It's a console version");
            Console.WriteLine("");

            // GetCmdArg returns false after showing help, after no arguments, or when a date is
            // missing or unparsable, and the program then ends after the banner.
            if (!GetCmdArg(args)) return;

            GetLogFiles();
            ShowInfo();
            ParseFiles();
            Reports();

            Console.WriteLine("Done");
        }

        /// <summary>
        /// Get command line arguments and make basic validate
        /// </summary>
        /// <param name="args">All arguments</param>
        /// <returns>true - all fine and all dates is ok</returns>
        static bool GetCmdArg(String[] args)
        {
            // Stays false unless both dates parse, so every other path through this method stops
            // the program.
            bool result = false;
            String s = "";


            if (args.Length == 0) { ShowHelp(); }
            else
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // The whole argument is lower-cased, so folder paths given with -l and -a are
                    // lower-cased as well.
                    s = args[i].Trim().ToLower();

                    // This is a substring test, so "-h", "-?", "/h" and "/?" all match, and so do
                    // fragments such as "h" or an empty argument. The help is shown and the break
                    // stops reading later arguments, but any dates given earlier are still
                    // validated below.
                    if ("-h -? /h /?".IndexOf(s) != -1) { ShowHelp(); break; }

                    // Each argument is tested against every switch at its start, so a value that
                    // holds another switch's letters sets nothing else. A repeated switch
                    // overwrites the earlier value.
                    if (s.IndexOf("-s") == 0) { opt_date_begin = ExtractArg(s); }
                    if (s.IndexOf("-e") == 0) { opt_date_end = ExtractArg(s); }
                    if (s.IndexOf("-f") == 0) { opt_data_format = ExtractArg(s).ToLower(); }
                    if (s.IndexOf("-r") == 0) { opt_report = ExtractArg(s).ToLower(); }
                    if (s.IndexOf("-l") == 0) { opt_path_report = ExtractArg(s).ToLower(); }
                    if (s.IndexOf("-a") == 0) { opt_path_logs = ExtractArg(s).ToLower(); }
                    if (s.IndexOf("-u") == 0) { opt_unit = ExtractArg(s).ToLower(); }
                }

                // Substring test: an empty value passes because IndexOf of an empty string returns
                // 0, and so does a fragment such as "ilo". Neither matches a case below.
                if ("kilo mega giga".IndexOf(opt_unit) == -1) { opt_unit = "mega"; }

                // Preset so that a unit that passed the check above without matching any case
                // still divides by 1048576.
                unit_size = UNIT_MEGA;
                switch (opt_unit)
                {
                    case ("kilo"): { unit_size = UNIT_KILO; break; }
                    case ("mega"): { unit_size = UNIT_MEGA; break; }
                    case ("giga"): { unit_size = UNIT_GIGA; break; }
                }

                // Without -a, the log folder comes from option.ini or the built-in default.
                if (opt_path_logs == "") { GetIni(); }
                else { path_log = opt_path_logs; }



                // The explicit empty check is needed because an empty string is found at index 0
                // of any string and would pass the substring test.
                if ("html png csv".IndexOf(opt_data_format) == -1 || opt_data_format == "") { opt_data_format = "html"; }
                // Same substring test. Any value that ends up different from "all" makes the
                // report methods write one output per server.
                if ("all separate".IndexOf(opt_report) == -1) { opt_report = "all"; }
                if (opt_path_report == "") { opt_path_report = "reports"; }
                // The report folder is created before the dates are checked, so it exists even
                // when the run stops below.
                if (!Directory.Exists(opt_path_report)) { Directory.CreateDirectory(opt_path_report); }


                //Make some basic validate
                if ((opt_date_begin != "") && (opt_date_end != ""))
                {
                    // German culture with a day-first pattern, so "-s=01-12-2009" parses as 1
                    // December 2009 at midnight.
                    var date_format = new CultureInfo("de-DE").DateTimeFormat;
                    date_format.ShortDatePattern = "dd-MM-yyyy";

                    try
                    {
                        // If the end date throws, opt_begin has already been assigned, but result
                        // stays false and the message goes to error_msg.
                        DateTime dt = DateTime.Parse(opt_date_begin, date_format);
                        opt_begin = dt;
                        dt = DateTime.Parse(opt_date_end, date_format);
                        opt_end = dt;
                        result = true;
                    }
                    catch (Exception e)
                    { error_msg += "Error on get-cmd-arg: " + e.Message + "\r\n"; }
                }
            }


            return result;
        }

        /// <summary>
        /// Extract value from command line arguments
        /// If value not exists then return ""
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        static String ExtractArg(String arg)
        {
            int p;
            string result = "";

            // The value is everything after the first '=', so "-s=01-12-2009" gives "01-12-2009",
            // and "-s" or "-s=" give an empty value.
            p = arg.IndexOf("=");
            if (p != -1)
            {
                try { result = arg.Substring(p + 1); }
                catch { result = ""; }
            }

            return result;
        }

        /// <summary>
        /// Get parameters from OPTION.INI
        /// </summary>
        static void GetIni()
        {
            // The file name is relative, so option.ini is looked up in the current working
            // directory, not necessarily beside the executable.
            if (File.Exists("option.ini"))
            {
                path_log = IniFile.ReadValueFromFile("option.ini", "LogFolder").Trim();
            }

            // A missing file or an empty LogFolder entry falls back to the logs folder beside the
            // executable.
            if (path_log == "") { path_log = AppDomain.CurrentDomain.BaseDirectory + "\\logs"; }
        }

        /// <summary>
        /// Get list of LOG files in logs dir
        /// </summary>
        static void GetLogFiles()
        {
            // A fresh list, so if the search fails below, the list holds only the files added
            // before the failure.
            log_files = new List<FileInfoBw>();

            try
            {
                Console.WriteLine("Please wait... File search is in progress...");

                DirectoryInfo d1 = new DirectoryInfo(path_log);
                // Without a search option, GetFiles searches only the folder itself, not its
                // subfolders.
                FileInfo[] files = d1.GetFiles("*.log");
                FileInfoBw fl;
                DateTime dat;

                foreach (FileInfo file in files)
                {
                    // For example, "bw251210.log" yields 25 December 2010 at midnight.
                    dat = ExtractDateTimeFromFileName(file.Name);

                    // Both bounds are inclusive midnights, so a file dated on the end day is kept.
                    // A name without a readable date gets the current time and is kept only when
                    // the end date lies after today.
                    if ((dat >= opt_begin) && (dat <= opt_end))
                    {
                        fl = new FileInfoBw();
                        fl.FileName = file.FullName;
                        fl.Date = dat;
                        log_files.Add(fl);
                    }
                }
            }
            catch (Exception e)
            {
                // A missing or unreadable log folder lands here, and ShowInfo prints the message
                // after reporting the file count.
                error_msg += "Error on get-log-files: " + e.Message + "\r\n";
            }
        }

        /// <summary>
        /// Extract date from the six characters before the extension of the filename (DDMMYY)
        /// Return current time in case of error
        /// </summary>
        /// <param name="file">Filename</param>
        /// <returns>Extracted date and time</returns>
        static DateTime ExtractDateTimeFromFileName(String file)
        {
            DateTime result = DateTime.Now;
            int p;

            // Only the bare file name is passed in, so the last dot is the one before the
            // extension.
            p = file.LastIndexOf(".");
            if (p != -1)
            {
                // p1 must be above zero, so at least one character has to precede the six date
                // digits. "251210.log" gives p = 6 and p1 = 0 and keeps the current time.
                int p1 = p - 6;
                if (p1 > 0)
                {
                    // For "bw251210.log", p is 8 and p1 is 2, so date_str is "251210". The
                    // two-digit year is mapped by the culture's calendar, making "10" the year
                    // 2010.
                    String date_str = file.Substring(p1, 6);
                    if (!string.IsNullOrEmpty(date_str))
                    {
                        var date_format = new CultureInfo("de-DE").DateTimeFormat;
                        date_format.ShortDatePattern = "ddMMyy";
                        date_format.DateSeparator = "";

                        // Six characters that are not a valid ddMMyy date leave the current time.
                        if (DateTime.TryParseExact(date_str, "ddMMyy", date_format, DateTimeStyles.None, out DateTime parsed)) { result = parsed; }
                    }
                }
            }

            return result;
        }

        static void ShowInfo()
        {
            // Runs after GetLogFiles, so the count already reflects the date filter.
            Console.WriteLine("Path to logs: " + path_log);
            Console.WriteLine("Found logs: " + log_files.Count);
            if (error_msg != "") Console.WriteLine(error_msg);
        }

        /// <summary>
        /// Display help screen
        /// </summary>
        static void ShowHelp()
        {
            Console.WriteLine("USAGE:");
            Console.WriteLine("ParserCmd.exe -s=START_DATE -e=END_DATE [-f=html(default)|png|csv] [-h] [-r=all|separate] [-l=folder] [-a=folder-logs-bwhyperv]");
            Console.WriteLine("-h - this help screen (or run parsecmd.exe without options)");
            Console.WriteLine("-s - start date of log. Format: DD-MM-YYYY");
            Console.WriteLine("-e - end date of log. Format: DD-MM-YYYY");
            Console.WriteLine("-f - output format: =html - make a HTML report; =png - PNG report; =csv - CSV report");
            Console.WriteLine("-r - create one report file or separate reports by VM/VDS: =all - one file, =separate - one file per VM/VDS");
            Console.WriteLine("-l - folder for reports");
            Console.WriteLine("-a - path to BwHyperV logs (by default it is \\LOGS folder in ParserCMD dir or logs folder from OPTION.INI)");
            Console.WriteLine("-u - unit: =kilo - kilobytes, =mega - megabytes, =giga - gigabytes");
            Console.WriteLine("Dates: DD - day, MM - month, YYYY - year");
            Console.WriteLine("");
            Console.WriteLine("Example:");
            Console.WriteLine("ParserCmd.exe -s=01-12-2009 -e=31-12-2009");
            Console.WriteLine("   Result in HTML file for range from 01-12-2009 to 31-12-2009");
            Console.WriteLine("ParserCmd.exe -s=25-01-2011 -e=14-05-2011 -f=png -r=separate");
            Console.WriteLine("   Result in separate PNG files by VDS for range from 25-01-2011 to 14-05-2011");
            Console.WriteLine();
        }

        static void ParseFiles()
        {
            String str = "";
            // Both lists are created before the loop, so Reports can test groupped_traffic even
            // when no file was found or every file failed.
            traffic = new List<ServerBandwidthItem>();
            groupped_traffic = new List<ServerGrouppedItem>();

            foreach (FileInfoBw f in log_files)
            {
                Console.WriteLine(">>> Parse file: " + f.FileName);

                try
                {
                    // Any read failure leaves str empty, and the file is skipped without a
                    // message.
                    using (StreamReader sr = new StreamReader(f.FileName))
                    {
                        str = sr.ReadToEnd();
                        sr.Close();
                    }

                }
                catch
                {
                    str = "";
                }

                // Files that contain the block marker text are skipped entirely.
                if ((str != "") && (str.IndexOf("<--- BEGIN BLOCK --->") == -1))
                {
                    try
                    {
                        // Lines are split on CRLF only, and blank lines are dropped.
                        String[] lines = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                        // Each line is tab-separated: server, kind, time, then five "name:value"
                        // fields for ARP, TCP, UDP, ICMP and IGMP in columns 3 to 7, of which the
                        // part after the first colon is kept. The day comes from the file name,
                        // and the time column is not used further.
                        var rows_list = from line in lines
                                        let col = line.Split('\t')
                                        let arp = col[3].Split(':')
                                        let tcp = col[4].Split(':')
                                        let udp = col[5].Split(':')
                                        let icmp = col[6].Split(':')
                                        let igmp = col[7].Split(':')
                                        orderby col[0]
                                        select new
                                        {
                                            server = col[0],
                                            date = f.Date,
                                            kind = col[1],
                                            time = col[2],
                                            arp_value = arp[1],
                                            tcp_value = tcp[1],
                                            udp_value = udp[1],
                                            icmp_value = icmp[1],
                                            igmp_value = igmp[1]
                                        };

                        // Grouping by server, file date and kind gives one row per server and
                        // direction for this file. For example, two "input" lines for server vm1
                        // with tcp:100 and tcp:250 give total_tcp 350.
                        var rows_list2 = from row in rows_list
                                         group row by new { 
                                             row.server, 
                                             row.date, 
                                             row.kind 
                                         }
                                             into g
                                             orderby g.Key.server
                                             select new
                                             {
                                                 server = g.Key.server, 
                                                 kind = g.Key.kind,
                                                 date = g.Key.date,
                                                 total_arp = g.Sum(arp => Convert.ToInt64(arp.arp_value)),
                                                 total_tcp = g.Sum(tcp => Convert.ToInt64(tcp.tcp_value)),
                                                 total_udp = g.Sum(udp => Convert.ToInt64(udp.udp_value)),
                                                 total_icmp = g.Sum(icmp => Convert.ToInt64(icmp.icmp_value)),
                                                 total_igmp = g.Sum(igmp => Convert.ToInt64(igmp.igmp_value))
                                             };


                        // Count runs the whole deferred query. A line with too few columns or a
                        // non-numeric value therefore throws here, before any row of this file
                        // reaches traffic, and the catch below drops the entire file. The foreach
                        // then runs the query a second time.
                        Console.WriteLine("Processed lines: " + rows_list2.Count());

                        ServerBandwidthItem sbi;

                        foreach (var rr in rows_list2)
                        {
                            sbi = new ServerBandwidthItem();

                            sbi.Server = rr.server;
                            sbi.Kind = rr.kind;
                            sbi.Date = rr.date;
                            sbi.TotalArp = rr.total_arp;
                            sbi.TotalIcmp = rr.total_icmp;
                            sbi.TotalIgmp = rr.total_igmp;
                            sbi.TotalTcp = rr.total_tcp;
                            sbi.TotalUdp = rr.total_udp;

                            traffic.Add(sbi);
                        }

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error on parse-file: " + e.Message);
                    }
                }
            }

            Console.WriteLine("Total items: " + traffic.Count());

            if (traffic.Count() != 0)
            {
                // The five protocol totals are added into input or output according to the kind
                // text. A kind other than "input" or "output" counts in neither.
                var rows_list3 = from line in traffic
                                 orderby line.Server, line.Date
                                 select new
                                 {
                                     vds = line.Server,
                                     date = line.Date,
                                     input = line.Kind == "input" ? (line.TotalArp + line.TotalIcmp + line.TotalIgmp + line.TotalTcp + line.TotalUdp) : 0,
                                     output = line.Kind == "output" ? (line.TotalArp + line.TotalIcmp + line.TotalIgmp + line.TotalTcp + line.TotalUdp) : 0
                                 };

                // Regrouping by server and day merges directions and any logs that share a date.
                // GroupBy yields groups in first-appearance order of the date-sorted source, and
                // OrderBy is stable, so rows come out by server and then date. For example, an
                // input item of 300 and an output item of 200 for vm1 on one day become input 300
                // and output 200.
                var rows_list4 = from line in rows_list3
                                 group line by new
                                 {
                                     line.vds,
                                     line.date
                                 }
                                     into g
                                     orderby g.Key.vds
                                     select new
                                     {
                                         vds = g.Key.vds,
                                         date = g.Key.date,
                                         input = g.Sum(in_bw => in_bw.input),
                                         output = g.Sum(out_bw => out_bw.output)
                                     };

                ServerGrouppedItem sbi2;

                foreach (var rr in rows_list4)
                {
                    sbi2 = new ServerGrouppedItem();
                    sbi2.VDS = rr.vds;
                    sbi2.Date = rr.date;
                    sbi2.Input = rr.input;
                    sbi2.Output = rr.output;
                    groupped_traffic.Add(sbi2);
                }
            }
        }

        /// <summary>
        /// All reports
        /// </summary>
        static void Reports()
        {
            // With no grouped data, no report file of any kind is written.
            if (groupped_traffic.Count() == 0) return;

            // Dispatches on the format chosen in GetCmdArg; a value matching none of these cases
            // writes nothing.
            switch (opt_data_format)
            {
                case ("html"):
                    {
                        ReportHTML();
                        break;
                    }
                case ("png"):
                    {
                        ReportPNG();
                        break;
                    }
                case ("csv"):
                    {
                        ReportCSV();
                        break;
                    }
            }
        }

        static void ReportCSV()
        {
            String header = "";
            String line = "";
            String csv_file = "";
            StreamWriter sw;

            if (groupped_traffic.Count() == 0) return;

            // Columns are separated by semicolons, and the chosen unit name appears in the column
            // titles.
            header = "VDS;Date;Input(" + opt_unit + ");Output(" + opt_unit + ");Total(" + opt_unit + ")\r\n";

            if (opt_report == "all")
            {
                foreach (ServerGrouppedItem line1 in groupped_traffic)
                {
                    // Each value is divided with integer division and truncated. Total is divided
                    // after adding the bytes, so 1572864 bytes in and 1572864 out in mega show as
                    // 1, 1 and 3.
                    line += String.Format("{0};{1};{2};{3};{4}\r\n", line1.VDS, 
                        line1.Date.ToString("dd-MM-yyyy"), line1.Input / unit_size, line1.Output / unit_size, 
                        (line1.Input + line1.Output) / unit_size);
                }

                // The timestamp includes seconds, so each run creates a new file.
                csv_file = opt_path_report + "\\report-csv-all-" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".csv";

                try
                {
                    using (StreamWriter sw_all = new StreamWriter(csv_file))
                    {
                        sw_all.Write(header);
                        sw_all.Write(line);
                        sw_all.Close();
                    }
                }
                catch (Exception e)
                {
                    // The "Report:" line below is printed even when this write failed.
                    Console.WriteLine("Erron on report-csv: " + e.Message);
                }

                Console.WriteLine("Report: " + csv_file);

                return;
            }


            // One file per server: {0} in the template becomes the server name. This depends on
            // the rows of each server being adjacent in groupped_traffic. The timestamp stops at
            // minutes, so a second run in the same minute reuses the same names.
            String key = groupped_traffic.First().VDS;
            
            csv_file = opt_path_report + "\\report-csv-{0}-" + DateTime.Now.ToString("ddMMyyyyHHmm") + ".csv";

            String csv_file_for_key = String.Format(csv_file, key);

            sw = new StreamWriter(csv_file_for_key);
            sw.Write(header);

            foreach (ServerGrouppedItem row in groupped_traffic)
            {
                // When the server changes, the finished file is closed and a new one with its own
                // header is opened for the new server.
                if (key != row.VDS)
                {
                    sw.Close();
                    Console.WriteLine("Report: " + csv_file_for_key);

                    key = row.VDS;
                    csv_file_for_key = String.Format(csv_file, key);
                    sw = new StreamWriter(csv_file_for_key);
                    sw.Write(header);
                }

                line = String.Format("{0};{1};{2};{3};{4}\r\n", row.VDS, 
                    row.Date.ToString("dd-MM-yyyy"), row.Input / unit_size, row.Output / unit_size, 
                    (row.Input + row.Output) / unit_size);
                sw.Write(line);
            }

            sw.Close();
        }
    
        static void DrawReportAll()
        {
            String png_file = Path.Combine(opt_path_report, "report-png-all-" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".png");

            var incoming_bars = new ZedGraph.PointPairList();
            var outgoing_bars = new ZedGraph.PointPairList();
            var total_bars = new ZedGraph.PointPairList();
            var labels = new List<String>();
            String date_range;

            // Distinct days in ascending order, used only for the chart subtitle.
            var days = from line in groupped_traffic
                       group line by new { line.Date } into g
                       orderby g.Key.Date
                       select new { dt = g.Key.Date };

            DateTime range_start = days.First().dt;
            // For example, "01.12.2009 - 31.12.2009", or a single date when all rows share one
            // day.
            date_range = range_start.ToString("dd.MM.yyyy") + " - " + days.Last().dt.ToString("dd.MM.yyyy");

            if (days.First().dt == days.Last().dt)
                date_range = days.First().dt.ToString("dd.MM.yyyy");


            // One entry per server, totalled over the whole range, in server order.
            var rows_list3 = from line in groupped_traffic
                             group line by new { line.VDS } into g
                             orderby g.Key.VDS
                             select new { VDS = g.Key.VDS, total_in = g.Sum(tin => tin.Input), total_out = g.Sum(tout => tout.Output) };


            int cnt = 1;
            foreach (var rr in rows_list3)
            {
                // X positions run 1, 2, 3 and so on in the same order as the labels. Values use
                // integer division, so fractions of a unit are dropped.
                incoming_bars.Add(cnt, rr.total_in / unit_size);
                outgoing_bars.Add(cnt, rr.total_out / unit_size);
                total_bars.Add(cnt, (rr.total_in + rr.total_out) / unit_size);
                labels.Add(rr.VDS);
                cnt++;
            }

            String[] labels1 = labels.ToArray();

            // A 640 by 480 pane titled with the date range, with the unit on the Y axis.
            ZedGraph.GraphPane graph = new ZedGraph.GraphPane(new Rectangle(0, 0, 640, 480),
                "Bandwidth Usage", date_range, "Traffic (" + opt_unit + ")");

            graph.AddCurve("Incoming", incoming_bars, Color.Red, ZedGraph.SymbolType.None);
            graph.AddCurve("Outgoing", outgoing_bars, Color.Blue, ZedGraph.SymbolType.None);
            graph.AddBar("Total", total_bars, Color.GreenYellow);

            // On a text axis, the points at x 1 to n take the labels in order, rotated upright so
            // long server names fit.
            graph.XAxis.Type = ZedGraph.AxisType.Text;
            graph.XAxis.Scale.FontSpec.Angle = 90.0F;
            graph.XAxis.Scale.AlignH = ZedGraph.AlignH.Center;
            graph.XAxis.Scale.TextLabels = labels1;
            // Puts a value label on each bar, formatted with no decimals.
            ZedGraph.BarItem.CreateBarLabels(graph, false, "f0");

            // The 1 by 1 bitmap only provides a Graphics object for AxisChange, which lets
            // ZedGraph compute the axis scales before GetImage renders the pane.
            System.Drawing.Bitmap cod = new System.Drawing.Bitmap(1, 1);
            using (System.Drawing.Graphics graph1 = System.Drawing.Graphics.FromImage(cod))
            {
                graph.AxisChange(graph1);
            }

            try
            {
                // The rendered image is saved, and any failure is reported on the console.
                graph.GetImage().Save(png_file, ImageFormat.Png);
                Console.WriteLine("File " + png_file);
            }
            catch (Exception e)
            { Console.WriteLine("Error on report-png-all: " + e.Message); }
        }

        static void DrawReportByVDS()
        {
            // One chart per server, with the server name filling {0} in the file name; minute
            // precision means a rerun in the same minute reuses the names.
            String png_file = Path.Combine(opt_path_report, "report-png-{0}-" + DateTime.Now.ToString("ddMMyyyyHHmm") + ".png");
            String last_vds_name = "";
            int cnt = 1;
            var incoming_bars = new ZedGraph.PointPairList();
            var outgoing_bars = new ZedGraph.PointPairList();
            var total_bars = new ZedGraph.PointPairList();
            var labels = new List<String>();
            String[] labels1;
            ZedGraph.GraphPane graph;

            // Depends on the rows of each server being adjacent and in date order; the day index
            // becomes the X position.
            String first_vds = groupped_traffic.First().VDS;


            foreach (ServerGrouppedItem row in groupped_traffic)
            {
                if (first_vds == row.VDS)
                {
                    // Float division keeps fractions of a unit, unlike the totals chart.
                    incoming_bars.Add(cnt, (float)row.Input / unit_size);
                    outgoing_bars.Add(cnt, (float)row.Output / unit_size);
                    total_bars.Add(cnt, (float)(row.Input + row.Output) / unit_size);
                    // Each point is labelled with its date, so the X axis reads as days for this
                    // server.
                    labels.Add(row.Date.ToString("dd-MM-yy"));
                    last_vds_name = row.VDS;
                    cnt++;
                }
                else
                {
                    //Здесь рисуем
                    try
                    {
                        // A new server name means the previous server's series is complete, so it
                        // is drawn before the current row is added.
                        graph = new ZedGraph.GraphPane(new Rectangle(0, 0, 640, 480),
                            "Bandwidth Usage", last_vds_name, "Traffic (" + opt_unit + ")");

                        graph.AddCurve("Incoming", incoming_bars, Color.Red, ZedGraph.SymbolType.None);
                        graph.AddCurve("Outgoing", outgoing_bars, Color.Blue, ZedGraph.SymbolType.None);
                        graph.AddBar("Total", total_bars, Color.GreenYellow);

                        labels1 = labels.ToArray();
                        graph.XAxis.Type = ZedGraph.AxisType.Text;
                        graph.XAxis.Scale.FontSpec.Angle = 90.0F;
                        graph.XAxis.Scale.AlignH = ZedGraph.AlignH.Center;
                        graph.XAxis.Scale.TextLabels = labels1;
                        // Bar labels use the "f000" format string instead of the "f0" used in the
                        // totals chart.
                        ZedGraph.BarItem.CreateBarLabels(graph, false, "f000");

                        using (System.Drawing.Bitmap cod = new System.Drawing.Bitmap(1, 1))
                        using (System.Drawing.Graphics graph1 = System.Drawing.Graphics.FromImage(cod))
                        {
                            graph.AxisChange(graph1);
                        }

                        using (System.Drawing.Image image = graph.GetImage()) { image.Save(String.Format(png_file, first_vds), ImageFormat.Png); }
                        Console.WriteLine("File: " + String.Format(png_file, first_vds));
                    }
                    catch (Exception e)
                    { Console.WriteLine("Error on report-png-separate: " + e.Message); }

                    // The lists are emptied only after the image is saved, then reused so the
                    // current row starts the next server's series at x = 1.
                    incoming_bars.Clear();
                    outgoing_bars.Clear();
                    total_bars.Clear();
                    labels.Clear();
                    cnt = 1;
                    last_vds_name = "";

                    first_vds = row.VDS;

                    incoming_bars.Add(cnt, (float)row.Input / unit_size);
                    outgoing_bars.Add(cnt, (float)row.Output / unit_size);
                    total_bars.Add(cnt, (float)(row.Input + row.Output) / unit_size);
                    labels.Add(row.Date.ToString("dd-MM-yy"));
                    last_vds_name = row.VDS;
                    cnt++;
                }
            }

            // The loop draws only when the name changes, so the last server still in the buffers
            // is drawn here.
            graph = new ZedGraph.GraphPane(new Rectangle(0, 0, 640, 480),
                            "Bandwidth Usage", last_vds_name, "Traffic (" + opt_unit + ")");

            graph.AddCurve("Incoming", incoming_bars, Color.Red, ZedGraph.SymbolType.None);
            graph.AddCurve("Outgoing", outgoing_bars, Color.Blue, ZedGraph.SymbolType.None);
            graph.AddBar("Total", total_bars, Color.GreenYellow);

            labels1 = labels.ToArray();
            graph.XAxis.Type = ZedGraph.AxisType.Text;
            graph.XAxis.Scale.FontSpec.Angle = 90.0F;
            graph.XAxis.Scale.AlignH = ZedGraph.AlignH.Center;
            graph.XAxis.Scale.TextLabels = labels1;
            ZedGraph.BarItem.CreateBarLabels(graph, false, "f000");

            using (System.Drawing.Bitmap cod1 = new System.Drawing.Bitmap(1, 1))
            using (System.Drawing.Graphics graph1 = System.Drawing.Graphics.FromImage(cod1))
            {
                graph.AxisChange(graph1);
            }

            using (System.Drawing.Image image = graph.GetImage()) { image.Save(String.Format(png_file, first_vds), ImageFormat.Png); }
            Console.WriteLine("File: " + String.Format(png_file, first_vds));

        }
        /// <summary>
        /// Create graphic image
        /// </summary>
        static void ReportPNG()
        {
            // "all" gives one totals chart for every server; any other value gives one chart per
            // server.
            if (opt_report == "all") DrawReportAll();
            else DrawReportByVDS();
        }

        /// <summary>
        /// Generate HTML reports
        /// </summary>
        static void ReportHTML()
        {
            String _key = "";
            // {0} is later replaced by "all" or by a server name, and the timestamp stops at
            // minutes.
            String html_file = opt_path_report + "\\report-html-{0}-" + DateTime.Now.ToString("ddMMyyyyHHmm") + ".html";
            ServerReportHtml srh = null;
            ServerReportHtmlItem srhi = null;
            List<ServerReportHtml> l = null;
            List<ServerReportHtml> srh_list = new List<ServerReportHtml>();

            // The first server opens the first group; this depends on rows of one server being
            // adjacent.
            _key = groupped_traffic.First().VDS;

            srh = new ServerReportHtml();
            
            srh.ServerName = _key;

            foreach (ServerGrouppedItem row in groupped_traffic)
            {
                // On a new server name, the finished group is stored and a new one is started.
                if (_key != row.VDS)
                {
                    srh_list.Add(srh);

                    _key = row.VDS;

                    srh = new ServerReportHtml();
                    
                    srh.ServerName = _key;
                }

                srhi = new ServerReportHtmlItem();

                srhi.sdate = row.Date.ToString("dd-MM-yy");
                srhi.TotalInbound = row.Input;
                srhi.TotalOutbound = row.Output;
                // Per-day totals stay in bytes; the unit is applied only to the server's summary
                // text.
                srhi.Total = srhi.TotalInbound + srhi.TotalOutbound;
                srh.Traffic.Add(srhi);
                srh.Total += srhi.Total;

                // Rewritten on every row, so after a server's last row it holds that server's full
                // total. For example, 1572864 bytes in mega give "1.50 mega", with two decimals in
                // the current culture's format.
                srh.sTotal = ((float)srh.Total / (float)unit_size).ToString("F") + " " + opt_unit;
            }

            // The last server's group is only stored here, after the loop.
            srh_list.Add(srh);

            if (opt_report == "all")
            {
                MakeHtmlReport(srh_list, String.Format(html_file, "all"));                
            }
            else
            {
                foreach (ServerReportHtml srh1 in srh_list)
                {
                    l = new List<ServerReportHtml>();
                    l.Add(srh1);
                    // Each server is passed as a single-item list, so the same template renders
                    // one server per file.
                    MakeHtmlReport(l, String.Format(html_file, srh1.ServerName));
                }
            }
        }


        static void MakeHtmlReport(List<ServerReportHtml> data, String filename)
        {
            // The head resource is written unchanged; only the body resource is processed as a
            // template.
            String resbody = Properties.Resources.all_body;
            String reshead = Properties.Resources.all_head;

            try
            {
                var tme = TemplateManager.FromString(resbody);

                // The template reads the server list under the name "ReportItems".
                tme.SetValue("ReportItems", data);

                String report_body = tme.Process();

                using (StreamWriter sw = new StreamWriter(filename))
                {
                    // The head goes first, then the processed body, forming one HTML file.
                    sw.Write(reshead);
                    sw.Write(report_body);
                    sw.Close();
                }

                Console.WriteLine("File: " + filename);
            }
            catch (Exception e)
            { Console.WriteLine("Error on report-html: " + e.Message); }
        }
    }
}
