/*
 * Tests that call SystemStatsOHM's static methods inside this process. The sensor library reads a
 * temporary sensors.txt, the app configuration is a temporary copy of App.config, and a
 * GameSenseListener takes the place of the SteelSeries server. The static constructor sets up all
 * three before any test. ServerAt writes coreProps.json and calls comsInit, so the program sends
 * to that listener. Each test writes sensors.txt through Sensors, drives the program and checks
 * the strings it returns or the frames the listener recorded. The tests share these files and the
 * one listener, and xUnit runs the tests of one class one after another.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;
using Program = SystemStatsOHM.SystemStatsOHM;

public static class Repo
{
    public static readonly string Root = Find(AppContext.BaseDirectory);

    /// <summary>
    /// Walks up from the output folder until SystemStats.slnx is found. The trailing '/' is trimmed
    /// so that GetDirectoryName moves to the parent: "/r/tests/bin/" gives "/r/tests".
    /// </summary>
    private static string Find(string folder) =>
        File.Exists(Path.Combine(folder, "SystemStats.slnx")) ? folder : Find(Path.GetDirectoryName(folder.TrimEnd('/')));
}

// A GameSense server of the tests' own: it records each game event and hands out queued settings.
public class GameSenseListener
{
    /// <summary>
    /// One entry per game event: the event name, then the frame's title, line1 and line2.
    /// </summary>
    public readonly BlockingCollection<string[]> Screens = new BlockingCollection<string[]>();
    /// <summary>
    /// Replies for /poll_settings, handed out one per request in the order they were queued.
    /// </summary>
    public readonly ConcurrentQueue<string> Settings = new ConcurrentQueue<string>();
    public readonly string Address;
    private readonly HttpListener http = new HttpListener();

    // An address on this machine that nothing listens on.
    public static string FreeAddress()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped at once, so the address is
        // free again for the HttpListener or for ServerAt.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return address;
    }

    public GameSenseListener()
    {
        Address = FreeAddress();
        http.Prefixes.Add("http://" + Address + "/");
        http.Start();
        // The background thread lets the test process exit while Serve blocks in GetContext.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true)
        {
            var context = http.GetContext();
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string reply = "";
            if (context.Request.Url.AbsolutePath == "/game_event")
            {
                // Reads a body shaped like {"event": ..., "data": {"frame": {"title", "line1",
                // "line2"}}}.
                var e = JsonDocument.Parse(body).RootElement;
                var frame = e.GetProperty("data").GetProperty("frame");
                Screens.Add(new[] { e.GetProperty("event").GetString() }
                    .Concat(new[] { "title", "line1", "line2" }.Select(k => frame.GetProperty(k).GetString())).ToArray());
            }
            else if (context.Request.Url.AbsolutePath == "/poll_settings")
            {
                // With nothing queued, TryDequeue leaves reply null and the write below sends an
                // empty body; any other path also gets an empty body.
                Settings.TryDequeue(out reply);
            }
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(reply ?? ""));
            context.Response.Close();
        }
    }

    public string[] Next()
    {
        // Waits at most 5 seconds, so a test fails instead of hanging when no frame is sent.
        Assert.True(Screens.TryTake(out var screen, 5000), "no screen reached the server");
        return screen;
    }
}

public class SystemStatsOHMTests
{
    static readonly string dir = Directory.CreateTempSubdirectory("systemstats").FullName;
    static readonly string sensors = Path.Combine(dir, "sensors.txt");
    static readonly string config = Path.Combine(dir, "SystemStatsOHM.config");
    static readonly GameSenseListener server = new GameSenseListener();

    /// <summary>
    /// Runs once, after the static field initializers have made the temporary folder and started
    /// the listener. APP_CONFIG_FILE points the program's configuration at the copy, so
    /// setDeviceConfig writes there.
    /// </summary>
    static SystemStatsOHMTests()
    {
        File.Copy(Path.Combine(Repo.Root, "SystemStatsOHM", "App.config"), config);
        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", config);
        Environment.SetEnvironmentVariable("OHM_SENSORS", sensors);
        ServerAt(server.Address);
    }

    /// <summary>
    /// Needs PROGRAMDATA to be set; comsInit runs after the file is written so the program takes up
    /// the new address.
    /// </summary>
    static void ServerAt(string address)
    {
        string props = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), "SteelSeries", "SteelSeries Engine 3");
        Directory.CreateDirectory(props);
        File.WriteAllText(Path.Combine(props, "coreProps.json"), "{\"address\":\"" + address + "\"}");
        Program.comsInit();
    }

    /// <summary>
    /// Sensors("50 52", "60", "65") gives bus speed 100, load 12.5, four core clocks of 3600, core
    /// temperatures 50 and 52, package 60, a comment line, and GPU load 40, clock 1500 and
    /// temperature 65. An empty package drops its line, and an empty load or GPU temperature
    /// becomes a line with no value, which the sensor file reads as null.
    /// </summary>
    static string Sensors(string coreTemps, string package, string gpuTemp, string load = "12.5")
    {
        var text = new StringBuilder($"CPU|Test CPU|Clock|Bus Speed|100\nCPU|Test CPU|Load|CPU Total|{load}\n");
        for (int i = 1; i <= 4; i++)
        {
            text.Append($"CPU|Test CPU|Clock|CPU Core #{i}|3600\n");
        }
        var temps = coreTemps.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < temps.Length; i++)
        {
            text.Append($"CPU|Test CPU|Temperature|CPU Core #{i + 1}|{temps[i]}\n");
        }
        if (package != "")
        {
            text.Append($"CPU|Test CPU|Temperature|CPU Package|{package}\n");
        }
        text.Append("# a comment\nGpuNvidia|Test GPU|Load|GPU Core|40\nGpuNvidia|Test GPU|Clock|GPU Core|1500\n");
        return text.Append($"GpuNvidia|Test GPU|Temperature|GPU Core|{gpuTemp}\n").ToString();
    }

    /// <summary>
    /// Runs each action the program returns and keeps the event name of the frame it sent, so the
    /// result lists the enabled screens in order; an action that sends no frame fails Next.
    /// </summary>
    static string[] ScreensOfActions() =>
        Program.getActions().ToList().Select(action => { action(); return server.Next()[0]; }).ToArray();

    /// <summary>
    /// pollSettingsChanges returns a pointer to an ANSI string, which is copied here into a .NET
    /// string.
    /// </summary>
    static string Poll() => Marshal.PtrToStringAnsi(Program.pollSettingsChanges());

    [Fact]
    public void StatsComeFromTheSensorsAndFollowTheirChanges()
    {
        File.WriteAllText(sensors, Sensors("50 52 54 56", "58", "65"));
        Program.GetHardware();
        Assert.Equal(new[] { "12.5 %", "3.6 GHz" }, Program.GetCPUStats());
        Assert.Equal(new[] { "40 %", "1.5 GHz" }, Program.GetGPUStats());
        Assert.Equal(new[] { "CPU: 53 °C", "GPU: 65 °C" }, Program.GetTempStats());

        File.WriteAllText(sensors, Sensors("50 52 54 56", "58", "65", "50"));
        // No GetHardware call comes between; GetCPUStats reads the file again through Update, so
        // the new load of 50 shows at once.
        Assert.Equal("50 %", Program.GetCPUStats()[0]);

        // Sensors that lose their reading: CPU load, GPU load, the first CPU temperature.
        File.WriteAllText(sensors, Sensors("50 52 54 56", "58", "65", "").Replace("#1|50", "#1|").Replace("|40\n", "|\n"));
        Assert.Equal("0 %", Program.GetCPUStats()[0]);
        Assert.Equal(new[] { "0 %", "1.5 GHz" }, Program.GetGPUStats());
        Assert.Equal("CPU: Unknown °C", Program.GetTempStats()[0]);
    }

    [Theory]
    [InlineData("", "60", "65", "65", "CPU: 60 °C", "GPU: 65 °C")] // only the package sensor
    [InlineData("50 52", "60", "65", "65", "CPU: 50 °C", "GPU: 65 °C")] // fewer temperatures than cores
    [InlineData("", "", "", "", "CPU: Unknown °C", "GPU: Unknown °C")] // no reading
    [InlineData("50 52 54 56", "", "70", "", "CPU: 53 °C", "GPU: 70 °C")] // GPU reads null, Min equals Max
    public void TemperatureBranches(string coreTemps, string package, string gpuFirst, string gpuThen, string cpu, string gpu)
    {
        // GetHardware opens the sensors from the first file, so each sensor's Min and Max start at
        // its first value; GetTempStats then reads the second file. In the last case the GPU value
        // turns null while Min and Max stay 70.
        File.WriteAllText(sensors, Sensors(coreTemps, package, gpuFirst));
        Program.GetHardware();
        File.WriteAllText(sensors, Sensors(coreTemps, package, gpuThen));
        Assert.Equal(new[] { cpu, gpu }, Program.GetTempStats());
    }

    [Fact]
    public void ConfigOrdersTheScreensAndSettingsRewriteIt()
    {
        File.WriteAllText(sensors, Sensors("50 52 54 56", "58", "65"));
        Program.GetHardware();
        Assert.Equal(new[] { true, true, true }, Program.getConfig());
        Assert.Equal(new[] { "CPU", "GPU", "MEM", "TEMP" }, ScreensOfActions());

        // With supportedGPUFlag false, the second flag and the GPU screen drop out even though the
        // config copy still enables the GPU.
        Program.supportedGPUFlag = false;
        Assert.Equal(new[] { true, false, true }, Program.getConfig());
        Assert.Equal(new[] { "CPU", "MEM", "TEMP" }, ScreensOfActions());

        Program.supportedGPUFlag = true;
        // setDeviceConfig takes CPU, GPU, MEM and the poll rate; TEMP is not among them and keeps
        // "true". The copy keeps these values for the rest of the run.
        Program.setDeviceConfig(false, true, false, 2);
        string written = File.ReadAllText(config);
        foreach (var (key, value) in new[] { ("CPU", "False"), ("GPU", "True"), ("MEM", "False"), ("TEMP", "true"), ("pollrate", "2") })
        {
            Assert.Contains($"<add key=\"{key}\" value=\"{value}\" />", written);
        }
        Assert.Equal(new[] { "GPU", "TEMP" }, ScreensOfActions());
    }

    [Theory]
    [InlineData(0, "CPU", "CPU", "12.5 %", "3.6 GHz")]
    [InlineData(3, "TEMP", "TEMP.", "CPU: Unknown °C", "GPU: 65 °C")] // a 16-byte line
    public void ScreensReachTheServerWithTheirExactLines(int cmd, string screen, string title, string line1, string line2)
    {
        // "CPU: Unknown °C" has 15 characters but 16 UTF-8 bytes, since ° takes two; cmd picks the
        // event name, 0 for CPU and 3 for TEMP.
        Program.sendToGameSense(title, new[] { line1, line2 }, cmd);
        Assert.Equal(new[] { screen, title, line1, line2 }, server.Next());
    }

    [Fact]
    public void SettingsArriveInOrderThenNothing()
    {
        // The two queued replies come back one per poll, then an empty string once the queue is
        // empty.
        server.Settings.Enqueue("setStats");
        server.Settings.Enqueue("{true false true 5}");
        Assert.Equal("setStats", Poll());
        Assert.Equal("{true false true 5}", Poll());
        Assert.Equal("", Poll());
    }

    [Fact]
    public void MemoryScreenAgreesWithMeminfo()
    {
        Program.MEM_data();
        var screen = server.Next();
        // /proc/meminfo gives values in kB, and used memory is MemTotal minus MemAvailable. For
        // example, 16,000,000 total and 8,000,000 available give 50 % and 8,000,000 / 1048576 ≈
        // 7.6 GB. The screen may differ by 2 points and by 0.3 GB.
        var kB = File.ReadLines("/proc/meminfo").Select(l => l.Split(':'))
            .ToDictionary(p => p[0], p => double.Parse(p[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture));
        double used = kB["MemTotal"] - kB["MemAvailable"];
        Assert.Equal(new[] { "MEM", "MEM" }, screen.Take(2));
        Assert.Matches(@"^\d+(\.\d)? %$", screen[2]);
        Assert.Matches(@"^\d+\.\d GB$", screen[3]);
        // [..^2] drops " %" and [..^3] drops " GB" before the numbers are parsed.
        Assert.InRange(double.Parse(screen[2][..^2], CultureInfo.InvariantCulture), used / kB["MemTotal"] * 100 - 2, used / kB["MemTotal"] * 100 + 2);
        Assert.InRange(double.Parse(screen[3][..^3], CultureInfo.InvariantCulture), used / 1048576 - 0.3, used / 1048576 + 0.3);
    }

    [Fact]
    public void NoServerEndsNothing()
    {
        try
        {
            // Points the program at a port where nothing listens; sending and polling must return
            // without throwing, and the poll gives an empty string.
            ServerAt(GameSenseListener.FreeAddress());
            Program.sendToGameSense("CPU", new[] { "12.5 %", "3.6 GHz" }, 0);
            Program.MEM_data();
            Assert.Equal("", Poll());
        }
        finally
        {
            // Restores the shared listener for the other tests, even when an assertion fails.
            ServerAt(server.Address);
        }
    }
}
