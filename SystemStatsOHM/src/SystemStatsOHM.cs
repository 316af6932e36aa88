/*
 * Reads CPU and GPU load, clock and temperature through the OpenHardwareMonitor library and sends
 * them as formatted text lines to a native library for GameSense display. GetHardware runs once to
 * pick out the hardware entries and sensors, and the stats methods later reopen the same Computer
 * and read only those cached sensors. getConfig reads the app settings and rebuilds actionList,
 * the queue of screen updates that Main cycles through forever. A background thread runs
 * monitorShutdown, which polls the native side for new settings, writes them to the config file
 * and calls getConfig again, so actionList is shared between both threads. GetHardware must run
 * before getConfig, because the GPU action is only queued once supportedGPUFlag is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using OpenHardwareMonitor.Hardware;
using System.Runtime.InteropServices;
using System.Configuration;

namespace SystemStatsOHM
{
    public class SystemStatsOHM
    {
        /// <summary>
        /// Native library that all the DllImport entry points below resolve against.
        /// </summary>
        private const string libName = "SysStatsGo.dll";

        /// <summary>
        /// Scratch buffer used by Log.
        /// </summary>
        static StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Ordered screen updates run by Main; getConfig clears and refills it, with at most one
        /// entry each for CPU, GPU, memory and temperature.
        /// </summary>
        static LinkedList<Action> actionList = new LinkedList<Action>();
        /// <summary>
        /// Created by GetHardware and then opened and closed again around each stats read.
        /// </summary>
        static Computer computer;

        /// <summary>
        /// CPU and GPU hardware entries kept by GetHardware; the stats methods update and read only
        /// these.
        /// </summary>
        static LinkedList<IHardware> hardware = new LinkedList<IHardware>();
        /// <summary>
        /// Holds the per-core clock sensors and the "CPU Total" load sensor for the CPU; the GPU
        /// list holds "GPU Core" load and clock sensors.
        /// </summary>
        static LinkedList<ISensor> cpuSensors = new LinkedList<ISensor>();
        static LinkedList<ISensor> gpuSensors = new LinkedList<ISensor>();
        /// <summary>
        /// Holds the non-package CPU temperature sensors, or only the "CPU Package" sensor when no
        /// other CPU temperature sensor exists.
        /// </summary>
        static LinkedList<ISensor> cpuTempSensors = new LinkedList<ISensor>();
        static LinkedList<ISensor> gpuTempSensors = new LinkedList<ISensor>();

        /// <summary>
        /// Set by GetHardware when any NVIDIA or ATI GPU is found; getConfig and GetTempStats skip
        /// GPU work while it is false.
        /// </summary>
        public static bool supportedGPUFlag = false;
        
        /// <summary>
        /// Number of reads per screen from the "pollrate" setting; Main splits each screen's time
        /// between that many reads when it is above 1.
        /// </summary>
        static int pollrate;
        /// <summary>
        /// Seconds each screen stays up, from the "timebetweenscreens" setting.
        /// </summary>
        static int timeBetween;
        /// <summary>
        /// Count of CPU clock sensors other than "Bus Speed"; used as the divisor for the average
        /// clock and as the threshold for the CPU temperature fallback.
        /// </summary>
        static int coreCount = 0;

        /// <summary>
        /// Mirrors of the enabled settings as last read by getConfig.
        /// </summary>
        static bool CPUflag;
        static bool GPUflag;
        static bool MEMflag;
        static bool TEMPflag;
        
        /// <summary>
        /// Native setup; Main calls it before any event is sent.
        /// </summary>
        [DllImport(libName)]
        public static extern void gsInit();

        /// <summary>
        /// Takes null-terminated UTF-8 byte arrays, which sendToGameSense builds.
        /// </summary>
        [DllImport(libName)]
        public static extern void sendGameSenseEvent(byte[] title, byte[] line1, byte[] line2, int cmd);
        [DllImport(libName)]
        public static extern void sendGameSenseTempEvent(byte[] title, byte[] line1, byte[] line2, int cmd);
        /// <summary>
        /// Native call that Main runs directly as the memory screen, with no managed data passed.
        /// </summary>
        [DllImport(libName)]
        public static extern void MEM_data();
        [DllImport(libName)]
        public static extern void comsInit();
        /// <summary>
        /// Returns a pointer to an ANSI string with the pending settings command, which
        /// monitorShutdown reads and treats an empty string as no message.
        /// </summary>
        [DllImport(libName)]
        public static extern IntPtr pollSettingsChanges();
        /// <summary>
        /// Rounds to one decimal place: 3700 MHz becomes 3.7, returned as "3.7 GHz".
        /// </summary>
        static string MhzToGhz(double Mhz)
        {
            double Ghz =  Math.Round(Mhz / 1000.0, 1);
            return Ghz + " GHz";
        }

        /// <summary>
        /// Celsius to Fahrenheit rounded to one decimal place, so 25 becomes 77.0.
        /// </summary>
        static double CToF(double C)
        {
            return Math.Round((C * 9.0 / 5.0) + 32, 1);
        }
        
        /// <summary>
        /// Hands out the live list, not a copy, so later getConfig calls change what the caller
        /// sees.
        /// </summary>
        public static LinkedList<Action> getActions()
        {
            return actionList;
        }

        public static void Log(string text)
        {
            sb.Append(text + "\n");
            sb.Clear();
        }

        /// <summary>
        /// Scans all hardware once, keeps the CPU and NVIDIA/ATI GPU entries, sorts their sensors
        /// into the load/clock and temperature lists, then closes the Computer again.
        /// </summary>
        public static void GetHardware()
        {
            // Every list and the core count are rebuilt from scratch, so calling this again does
            // not duplicate sensors.
            computer = new Computer();
            hardware = new LinkedList<IHardware>();
            cpuSensors = new LinkedList<ISensor>();
            gpuSensors = new LinkedList<ISensor>();

            cpuTempSensors = new LinkedList<ISensor>();
            gpuTempSensors = new LinkedList<ISensor>();
            coreCount = 0;
            
            computer.Open();
            computer.CPUEnabled = true; //enable in open hardware monitor library
            computer.GPUEnabled = true;
            
            Log("----------------------");

            Log(DateTime.Now.ToString());

            for (var j = 0; j < computer.Hardware.Length; j++)
            {
                if (computer.Hardware[j].HardwareType == HardwareType.CPU)
                {
                    hardware.AddLast(computer.Hardware[j]);

                    Log("CPU: " + computer.Hardware[j].Name);
                    // The CPU is updated before its sensors are read.
                    computer.Hardware[j].Update();
                    ISensor backup = null;
                    for (var i = 0; i < computer.Hardware[j].Sensors.Length; i++)
                    {
                        

                        // Each clock sensor except "Bus Speed" is taken as one core, so a CPU with
                        // four core clocks and a bus clock gives coreCount 4.
                        if (computer.Hardware[j].Sensors[i].SensorType == SensorType.Clock && computer.Hardware[j].Sensors[i].Name != "Bus Speed")
                        {
                            coreCount++;
                            cpuSensors.AddLast(computer.Hardware[j].Sensors[i]);
                        }
                        else if (computer.Hardware[j].Sensors[i].SensorType == SensorType.Load && computer.Hardware[j].Sensors[i].Name == "CPU Total")
                        {
                            cpuSensors.AddLast(computer.Hardware[j].Sensors[i]);

                        }
                        else if (computer.Hardware[j].Sensors[i].SensorType == SensorType.Temperature)
                        {
                            // "CPU Package" is held back as a backup so that per-core readings are
                            // preferred when they exist.
                            if (computer.Hardware[j].Sensors[i].Name != "CPU Package")
                            {
                                cpuTempSensors.AddLast(computer.Hardware[j].Sensors[i]);
                            }
                            else
                            {
                                backup = computer.Hardware[j].Sensors[i];
                            }
                        }


                    }
                    
                    // The package reading is used only when the CPU had no other temperature
                    // sensor.
                    if (cpuTempSensors.Count == 0 && backup != null)
                    {
                        cpuTempSensors.AddLast(backup);
                    }
                }
                else if (computer.Hardware[j].HardwareType == HardwareType.GpuNvidia || computer.Hardware[j].HardwareType == HardwareType.GpuAti)
                {
                    // Only the sensors named "GPU Core" are kept, split between load and clock in
                    // one list and temperature in the other.
                    hardware.AddLast(computer.Hardware[j]);

                    Log("GPU: " + computer.Hardware[j].Name);



                    for (var i = 0; i < computer.Hardware[j].Sensors.Length; i++)
                    {
                        if (computer.Hardware[j].Sensors[i].SensorType == SensorType.Load && computer.Hardware[j].Sensors[i].Name == "GPU Core")
                        {
                            gpuSensors.AddLast(computer.Hardware[j].Sensors[i]);
                        }
                        else if (computer.Hardware[j].Sensors[i].SensorType == SensorType.Clock && computer.Hardware[j].Sensors[i].Name == "GPU Core")
                        {
                            gpuSensors.AddLast(computer.Hardware[j].Sensors[i]);
                        }
                        else if (computer.Hardware[j].Sensors[i].SensorType == SensorType.Temperature && computer.Hardware[j].Sensors[i].Name == "GPU Core")
                        {
                            gpuTempSensors.AddLast(computer.Hardware[j].Sensors[i]);
                        }
                    }


                        
                }
            }

            // The flag is only ever set to true here, never cleared.
            foreach (var e in hardware)
            {
                if (e.HardwareType == HardwareType.GpuNvidia || e.HardwareType == HardwareType.GpuAti)
                {
                    supportedGPUFlag = true;
                }
            }
            
            Log("----------------------");

            computer.Close();
        }

        /// <summary>
        /// Reopens the Computer, updates the first CPU entry and returns its load and average clock
        /// as display strings, or two empty strings when no CPU was found.
        /// </summary>
        public static string[] GetCPUStats()
        {
            computer.Open();
            computer.CPUEnabled = true;

            string[] values = {"",""};
            double cpuLoad = 0, cpuClock = 0;

            foreach (IHardware hw in hardware)
            {
                if (hw.HardwareType == HardwareType.CPU)
                {
                    
                    hw.Update();
                    // Clock values are summed for the average, while the "CPU Total" load sensor
                    // overwrites the load; sensors with no value are skipped.
                    foreach (var sensor in cpuSensors)
                    {
                        if (sensor.SensorType == SensorType.Clock && sensor.Name != "Bus Speed" && sensor.Value != null)
                        {
                            cpuClock += (double)sensor.Value;
                        }
                        else if (sensor.SensorType == SensorType.Load && sensor.Name == "CPU Total" && sensor.Value != null)
                        {
                            cpuLoad = (double)sensor.Value;
                        }
                    }


                    cpuLoad = Math.Round(cpuLoad, 1);

                    // Average clock over the cores counted by GetHardware: readings of 3600, 3600,
                    // 3800 and 3800 sum to 14800, divided by 4 gives 3700 MHz, shown as "3.7 GHz".
                    cpuClock /= coreCount;

                    values[0] = cpuLoad + " %";
                    values[1] = MhzToGhz(cpuClock);
                    
                    // Only the first CPU entry is read.
                    break;
                }
            }
            computer.Close();
            // The values are echoed to the console as well as returned.
            Console.WriteLine("CPU Usage Total: " + values[0]);
            Console.WriteLine("CPU Clock Avg: " + values[1]);
            return values;
        }

        /// <summary>
        /// Same pattern as GetCPUStats for the first NVIDIA or ATI entry: the last non-null "GPU
        /// Core" load and clock values are used.
        /// </summary>
        public static string[] GetGPUStats()
        {
            
            computer.Open();
            computer.GPUEnabled = true;

            string[] values = { "", "" };
            //for cpu and gpu the second index is clock and first element is load;
            double gpuClock = 0, gpuLoad = 0;

            foreach (IHardware hw in hardware)
            {
                if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAti)
                {
                    hw.Update();

                    foreach (var sensor in gpuSensors)
                    {
                        if (sensor.SensorType == SensorType.Load && sensor.Name == "GPU Core" && sensor.Value != null)
                        {
                            gpuLoad = (double)sensor.Value;
                        }
                        else if (sensor.SensorType == SensorType.Clock && sensor.Name == "GPU Core" && sensor.Value != null)
                        {
                            gpuClock = (double)sensor.Value;
                        }
                    }



                    // The load is shown unrounded, unlike the CPU load; with no GPU entry both
                    // strings stay empty.
                    values[0] = gpuLoad + " %";
                    values[1] = MhzToGhz(gpuClock);
                    
                    break;
                }
            }
            computer.Close();
            Console.WriteLine("GPU Core Usage: " + values[0]);
            Console.WriteLine("GPU Core Clock: " + values[1]);
            return values;
        }

        /// <summary>
        /// Builds one CPU line and one GPU line in °C; a part with no usable reading shows
        /// "Unknown", and a part with no hardware entry leaves its string empty.
        /// </summary>
        public static string[] GetTempStats()
        {
            computer.Open();
            computer.CPUEnabled = true; //enable in open hardware monitor library
            computer.GPUEnabled = true;
            string[] values = { "", "" };
            foreach (IHardware hw in hardware)
            {
                    if (hw.HardwareType == HardwareType.CPU)
                    {
                        hw.Update();
                        double coreTemp = 0.0;
                        bool unknown = false;
                        int validSensorCount = 0;
                        // Sensors named "GPU Core" and sensors with no value are left out of the
                        // CPU sum.
                        foreach (var sensor in cpuTempSensors)
                        {
                            if (sensor.SensorType == SensorType.Temperature && sensor.Name != "GPU Core" && sensor.Value != null)
                            {
                                coreTemp += (double)sensor.Value;
                                validSensorCount++;
                            }
                        }

                        // Averages over the temperature sensors read. With temperatures of 50, 52,
                        // 54 and 56 this gives 212 / 4 = 53.0.
                        double coreTempAvg = Math.Round((coreTemp / validSensorCount), 1);

                        // With no valid sensor the average is NaN from 0/0, so "Unknown" replaces
                        // it.
                        if (validSensorCount == 0)
                        {
                            unknown = true;
                        }
                        else if (validSensorCount < coreCount)
                        {
                            // When fewer readings than cores came back, the first sensor's own
                            // value is used instead of the average, for example the package sensor
                            // kept as backup.
                            if (cpuTempSensors.First.Value.Value != null)
                            {
                                coreTempAvg = Math.Round((float)cpuTempSensors.First.Value.Value, 1);
                            }
                            else
                            {
                                unknown = true;
                            }
                        }
                        string cpuTemp = unknown ? "Unknown" : coreTempAvg.ToString();
                        values[0] = "CPU: " + cpuTemp + " °C";
                        
                    }
                    else if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAti)
                    {
                    // GPU temperature is read only when GetHardware found a supported GPU.
                    if (supportedGPUFlag)
                    {
                        hw.Update();
                        
                        double gpuTemp = 0.00;
                        int validSensorCount = 0;
                        bool unknown = false;
                        // Each "GPU Core" temperature overwrites the previous one, so the last
                        // usable sensor wins.
                        foreach (var sensor in gpuTempSensors)
                        {
                            if (sensor.SensorType == SensorType.Temperature && sensor.Name == "GPU Core")
                            {
                                if (sensor.Value != null)
                                {
                                    gpuTemp = (double)sensor.Value;
                                    validSensorCount++;
                                }
                                else if (sensor.Max != null && sensor.Min != null)
                                {
                                    // With no current value, Max is used only when Max and Min are
                                    // equal.
                                    if (sensor.Max == sensor.Min)
                                    {
                                        gpuTemp = (double)sensor.Max;
                                        validSensorCount++;
                                    }
                                }
                            }
                        }

                        if (validSensorCount == 0)
                        {
                            unknown = true;
                        }

                        // Rounded to one decimal place before it is shown.
                        string gpuTempVal = unknown ? "Unknown" : Math.Round(gpuTemp, 1).ToString();

                        values[1] = "GPU: " + gpuTempVal + " °C";
                        
                    }
                    
                        
                        
                }
            }
            computer.Close();

            Console.WriteLine(values[0]);
            Console.WriteLine(values[1]);


            return values;
        }

        /// <summary>
        /// Background loop that checks every 5 seconds whether the "runStatsElevated" process still
        /// exists and whether the native side has sent a settings command.
        /// </summary>
        private static void monitorShutdown()
        {
            while (true)
            {
                
                
                // The whole process exits as soon as no process by that name is found.
                if (Process.GetProcessesByName("runStatsElevated").Length == 0)
                {
                    Environment.Exit(0);
                }

                // Each call takes the current message from the native side; an empty string means
                // nothing is pending.
                string comMessage = Marshal.PtrToStringAnsi(pollSettingsChanges());



                if (comMessage != "")
                {
                    Console.WriteLine("poll command: " + comMessage);

                    // "getStats" needs no action here; "setStats" means the settings payload
                    // follows, so after a 250 ms wait the next message is read as the payload.
                    if (comMessage.Trim() == "getStats")
                    {
                    }
                    else if (comMessage.Trim() == "setStats")
                    {

                        Thread.Sleep(250);


                        comMessage = Marshal.PtrToStringAnsi(pollSettingsChanges());
                        Thread.Sleep(250);
                    }

                    // Payload format is "{cpu gpu mem poll}", for example "{true false true 5}",
                    // read one space-separated token at a time: CPU true, GPU false, memory true,
                    // poll rate 5.
                    if (comMessage.StartsWith("{"))
                    {
                        // The first token is read from just after the opening brace up to the
                        // first space.
                        int firstSpace = comMessage.IndexOf(" ");

                        string cpuValue = comMessage.Substring(1, firstSpace);
                        Console.WriteLine(cpuValue);
                        bool cpuFlag = bool.Parse(cpuValue);

                        comMessage = comMessage.Substring(firstSpace + 1);


                        int secondSpace = comMessage.IndexOf(" ");

                        string gpuValue = comMessage.Substring(0, secondSpace);
                        Console.WriteLine(gpuValue);
                        bool gpuFlag = bool.Parse(gpuValue);

                        comMessage = comMessage.Substring(secondSpace + 1);


                        int thirdSpace = comMessage.IndexOf(" ");

                        string memValue = comMessage.Substring(0, thirdSpace);
                        Console.WriteLine(memValue);
                        bool memFlag = bool.Parse(memValue);

                        comMessage = comMessage.Substring(thirdSpace + 1);


                        // The last token ends at the closing brace and is parsed as an integer
                        // poll rate.
                        int closingBrace = comMessage.IndexOf("}");

                        string pollValue = comMessage.Substring(0, closingBrace);
                        int poll = int.Parse(pollValue);

                        Console.WriteLine(poll);

                        // Saves the new values and rebuilds actionList through getConfig.
                        setDeviceConfig(cpuFlag, gpuFlag, memFlag, poll);

                    }

                }

                // Sets the polling interval for both the process check and the settings read.
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Encodes the title and the first two lines as null-terminated UTF-8 and passes them to
        /// the native side; lines needs at least two entries.
        /// </summary>
        public static void sendToGameSense(string title, string[] lines, int cmd)
        {
            byte[] byteTitle = System.Text.Encoding.UTF8.GetBytes(title + "\0");

            byte[] byteLine1 = System.Text.Encoding.UTF8.GetBytes(lines[0] + "\0");

            byte[] byteLine2 = System.Text.Encoding.UTF8.GetBytes(lines[1] + "\0");
            // cmd 3 is the temperature screen and goes to its own native event; 0 (CPU) and 1
            // (GPU) share the general one.
            if (cmd != 3)
            {
                sendGameSenseEvent(byteTitle, byteLine1, byteLine2, cmd);
            }
            else
            {
                sendGameSenseTempEvent(byteTitle, byteLine1, byteLine2, cmd);
            }
        }

        /// <summary>
        /// Adds or updates one appSettings key in the executable's config file; configuration
        /// errors are printed and otherwise ignored.
        /// </summary>
        private static void writeConfigFile(string setting, string value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[setting] == null)
                {
                    settings.Add(setting, value);
                }
                else
                {
                    settings[setting].Value = value;
                }
                // Saves only the modified entries.
                configFile.Save(ConfigurationSaveMode.Modified);
                // Refreshing the section makes ConfigurationManager.AppSettings return the new
                // values on the next read, which getConfig relies on.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                System.Console.WriteLine("Error writing to config file");
            }

        }

        /// <summary>
        /// Writes CPU, GPU, MEM and pollrate but not TEMP, so the temperature screen keeps its
        /// stored setting; then reapplies everything through getConfig.
        /// </summary>
        public static void setDeviceConfig(bool CPU, bool GPU, bool RAM, int poll)
        {
            writeConfigFile("CPU", CPU.ToString());
            writeConfigFile("GPU", GPU.ToString());
            writeConfigFile("MEM", RAM.ToString());
            writeConfigFile("pollrate", poll.ToString());
            getConfig();
        }
        
        /// <summary>
        /// Reads the settings, sets the flags and rebuilds actionList in the fixed order CPU, GPU,
        /// memory, temperature; returns only the CPU, GPU and memory flags.
        /// </summary>
        public static bool[] getConfig()
        {
            string CPUValue = ConfigurationManager.AppSettings["CPU"];
            string GPUValue = ConfigurationManager.AppSettings["GPU"];
            string MEMValue = ConfigurationManager.AppSettings["MEM"];
            string TEMPValue = ConfigurationManager.AppSettings["TEMP"];
            string pollrateValue = ConfigurationManager.AppSettings["pollrate"];
            string timeBetweenValue = ConfigurationManager.AppSettings["timebetweenscreens"];

            // The list is cleared before refilling so repeated calls do not stack duplicate
            // screens.
            actionList.Clear();
            if (CPUValue.ToLower() == "true")
            {
                CPUflag = true;
                actionList.AddLast(() => sendToGameSense("CPU", GetCPUStats(), 0));
            }
            else
            {
                CPUflag = false;
            }

            if (GPUValue.ToLower() == "true")
            {
                // A GPU setting of true is ignored when no supported GPU was found, so no GPU
                // action is queued.
                if (!supportedGPUFlag) 
                {
                    GPUflag = false;
                }
                else
                {
                    GPUflag = true;
                    actionList.AddLast(() => sendToGameSense("GPU", GetGPUStats(), 1));
                }
                    
                
            }
            else
            {
                GPUflag = false;
            }
                

            if (MEMValue.ToLower() == "true")
            {
                MEMflag = true;
                actionList.AddLast(() => MEM_data());

            }
            else
            {
                MEMflag = false;
            }
            if (TEMPValue.ToLower() == "true")
            {
                TEMPflag = true;
                // cmd 3 selects the temperature event in sendToGameSense.
                actionList.AddLast(() => sendToGameSense("TEMP.", GetTempStats(), 3));
            }
            else
            {
                TEMPflag = false;
            }


            // These two values drive the timing loop in Main.
            pollrate = Convert.ToInt32(pollrateValue);
            timeBetween = Convert.ToInt32(timeBetweenValue);

            return new bool[] { CPUflag, GPUflag, MEMflag };
        }

        

        /// <summary>
        /// Sets things up in a fixed order, starts the settings monitor thread, then shows each
        /// queued screen in turn forever.
        /// </summary>
        public static void Main(string[] args)
        {
            
            // Lowers this process's priority so the monitoring competes less with other programs.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;

            gsInit();

            // Hardware has to be scanned before getConfig so the GPU screen can be queued when a
            // GPU exists.
            GetHardware();
            getConfig();
            Thread sdkShutdown = new Thread(monitorShutdown); //monitor shutdown of sdk program and pull updated settings
            sdkShutdown.Start();
            
            while (true)
            {
                // Walks the nodes of actionList, which the monitor thread can clear and refill
                // through getConfig.
                for (LinkedListNode<Action> currentNode = actionList.First; currentNode != null; currentNode = currentNode.Next)
                {

                    if (pollrate > 1) //safe. Don't want to get divByZero
                    {
                        // Each screen is refreshed pollrate times across timeBetween seconds: with
                        // timeBetween 6 and pollrate 3, the action runs 3 times with a 2000 ms
                        // sleep after each.
                        int samples = pollrate;
                        for (int i = samples; i > 0; --i)
                        {
                            try
                            {
                                currentNode.Value();
                            }
                            catch (Exception exception)
                            {
                                Log("Exception " + exception);
                                // Any exception from an action is logged and the process exits.
                                Environment.Exit(0);
                            }
                            Thread.Sleep(timeBetween * 1000 / samples);
                        }
                        
                    }
                    else
                    {
                        try
                        {
                            currentNode.Value();
                        }
                        catch (Exception exception)
                        {
                            Log("Exception " + exception);
                            Environment.Exit(0);
                        }
                        // With pollrate 1 or lower the screen is drawn once and stays up for the
                        // full timeBetween seconds.
                        Thread.Sleep(timeBetween * 1000);
                    }
                    
                    
                    
                }
                

            }
            
            
        }
    }
}
