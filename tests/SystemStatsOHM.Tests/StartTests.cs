/*
 * Runs the program end to end, the way runStatsElevated starts it. A GameSense server from
 * stubs/GameSense is started with go run, then runStatsElevated is started from the bin folder,
 * and each line the server prints goes into printed. The test checks the order and repetition of
 * the screens. It then sends a setStats change through the server's standard input, waits for it
 * in SystemStatsOHM.dll.config and checks which screens follow. Last, it kills runStatsElevated to
 * see that its SystemStatsOHM child ends too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The start as the README gives it: the GameSense stand-in, then runStatsElevated in the output folder.
public class StartTests
{
    /// <summary>
    /// Every process the finally block must kill, including the SystemStatsOHM process found later,
    /// which Start did not launch.
    /// </summary>
    readonly List<Process> started = new List<Process>();
    /// <summary>
    /// Lines the server printed; Printed takes them in arrival order, so the asserts read the
    /// output as a queue.
    /// </summary>
    readonly BlockingCollection<string> printed = new BlockingCollection<string>();

    Process Start(string file, string arguments, string folder, string programData, bool keepPrinted)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Both processes get the same fresh PROGRAMDATA, the folder under which SystemStatsOHM
        // reads coreProps.json (see ServerAt). Removing OHM_SENSORS makes the sensor library read
        // sensors.txt from the bin folder.
        info.Environment["PROGRAMDATA"] = programData;
        info.Environment.Remove("OHM_SENSORS");
        var process = Process.Start(info);
        started.Add(process);
        // Only the server's lines are kept; runStatsElevated is started with keepPrinted false, so
        // its output is read and dropped.
        process.OutputDataReceived += (sender, e) => { if (e.Data != null && keepPrinted) printed.Add(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    string Printed()
    {
        Assert.True(printed.TryTake(out var line, 15000), "the stand-in printed nothing more");
        return line;
    }

    /// <summary>
    /// The parent id is the fourth field of /proc/&lt;id&gt;/stat: for "42 (sh) S 7 ..." the text
    /// after ')' is " S 7 ...", splitting on spaces gives "", "S", "7", and index 2 is 7.
    /// </summary>
    static int ParentOf(int id) =>
        int.Parse(File.ReadAllText($"/proc/{id}/stat").Split(')')[1].Split(' ')[2]);

    [Fact]
    public void ScreensSettingsAndTheEndFollowRunStatsElevated()
    {
        string root = Repo.Root;
        string bin = Path.Combine(root, "bin"), config = Path.Combine(bin, "SystemStatsOHM.dll.config");
        string programData = Directory.CreateTempSubdirectory("programdata").FullName;
        string original = File.ReadAllText(config);
        try
        {
            string appConfig = File.ReadAllText(Path.Combine(root, "SystemStatsOHM", "App.config"));
            // Cuts the time between screens from 10 to 1, so the screens change within the
            // 15-second waits of Printed.
            File.WriteAllText(config, appConfig.Replace("\"timebetweenscreens\" value=\"10\"", "\"timebetweenscreens\" value=\"1\""));
            var gameSense = Start("go", "run .", Path.Combine(root, "stubs", "GameSense"), programData, true);
            Assert.StartsWith("GameSense stand-in listening on", Printed());
            var runStats = Start(Path.Combine(bin, "runStatsElevated"), "runStatsElevated.exe", bin, programData, false);

            var expected = new[] { "CPU | CPU | 23.4 % | 3.6 GHz", "GPU | GPU | 31 % | 1.4 GHz", "MEM | MEM | ", "TEMP | TEMP. | CPU: 46.5 °C | GPU: 52 °C" };
            // Each screen must show on five lines in a row before the next one comes; MEM is
            // matched only by its title because its numbers vary.
            foreach (string screen in expected)
            {
                Assert.StartsWith(screen, Printed());
                for (int i = 1; i < 5; i++)
                {
                    Assert.StartsWith(screen, Printed());
                }
            }

            gameSense.StandardInput.WriteLine("setStats");
            gameSense.StandardInput.WriteLine("{false true false 2}");
            // Checks the config every 200 ms, for about 20 seconds at most, until the new pollrate
            // is written.
            for (int i = 0; i < 100 && !File.ReadAllText(config).Contains("\"pollrate\" value=\"2\""); i++)
            {
                Thread.Sleep(200);
            }
            string written = File.ReadAllText(config);
            foreach (string setting in new[] { "\"CPU\" value=\"False\"", "\"GPU\" value=\"True\"", "\"MEM\" value=\"False\"", "\"pollrate\" value=\"2\"" })
            {
                Assert.Contains(setting, written);
            }
            // Waits, then empties the queue, so lines printed before the new settings took effect
            // are not sampled; of the next six lines, only GPU and TEMP screens may appear.
            Thread.Sleep(1500);
            while (printed.TryTake(out _)) { }
            var after = Enumerable.Range(0, 6).Select(i => Printed().Split(' ')[0]).ToArray();
            Assert.Equal(new[] { "GPU", "TEMP" }, after.Distinct().OrderBy(s => s));

            // runStatsElevated is killed alone, not with its tree, so the monitor must end by
            // itself within 10 seconds.
            var monitor = Process.GetProcessesByName("SystemStatsOHM").Single(p => ParentOf(p.Id) == runStats.Id);
            started.Add(monitor);
            runStats.Kill();
            Assert.True(monitor.WaitForExit(10000), "SystemStatsOHM did not end with runStatsElevated");
        }
        finally
        {
            foreach (var process in started.Where(p => !p.HasExited))
            {
                process.Kill(true);
            }
            File.WriteAllText(config, original);
        }
    }
}
