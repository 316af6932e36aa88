/*
 * Starts the executable SystemStatsOHM through the shell with the "runas" verb, which asks Windows
 * for elevation, then waits for it to exit. Main ignores the returned exit code.
 */
using System;
namespace runStatsElevated
{
	public class runStatsElevated
	{
		public static void Main(string[] args)
		{
			RunElevated("SystemStatsOHM", "");
		}

		public static int RunElevated(string exeName, string parameters)
		{
			int exitCode = 0;
			// This lowers only the launcher's own priority.
			System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
			System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();
			processInfo.UseShellExecute = true;
			processInfo.WorkingDirectory = System.Environment.CurrentDirectory;
			processInfo.FileName = exeName;
			processInfo.Verb = "runas";
			processInfo.Arguments = parameters;
			processInfo.ErrorDialog = true;
			try
			{
				System.Diagnostics.Process p = System.Diagnostics.Process.Start(processInfo);
				p.WaitForExit();
				exitCode = p.ExitCode;
			}
			catch
			{
				// Any launch or wait failure, such as a declined elevation prompt, yields -1.
				exitCode = -1;
			}

			return exitCode;
		}
	}
}
