/*
 * Entry point with three modes chosen by command-line flags. "--install" registers, if absent, a
 * scheduled task that starts this executable at highest run level after logon, then runs it;
 * "--uninstall" stops and deletes that task. With neither flag the process serves
 * IHardwareMonitorService over a named pipe to one client at a time, recreating the pipe after
 * each disconnect. Any failure is logged and sets exit code 1.
 */
using Microsoft.Win32.TaskScheduler;
using PipeMethodCalls;
using Serilog;
using System.IO.Pipes;
using System.Security.Principal;

namespace HardwareMonitorStatusWindow.Service;

internal class Program
{
	private static async Task Main(string[] args)
	{
		// The size limit is 1 GiB (1024 * 1024 * 1024 bytes), with up to 31 files kept.
		Log.Logger = new LoggerConfiguration()
			.WriteTo.File("HardwareMonitorService.log", fileSizeLimitBytes: 1024 * 1024 * 1024, retainedFileCountLimit: 31)
			.CreateLogger();

		Log.Information("Start");

		if (args.Contains("--install", StringComparer.InvariantCultureIgnoreCase))
		{
			Log.Information("Starting install...");
			try
			{
				using var ts = new TaskService();
				var existingTask = ts.FindTask(HardwareMonitorService.ScheduledTaskName);
				if (existingTask is null)
				{
					var td = ts.NewTask();
					td.Principal.RunLevel = TaskRunLevel.Highest;
					// Starts the executable 30 seconds after a user logs on.
					td.Triggers.Add(new LogonTrigger
					{
						Delay = TimeSpan.FromSeconds(30)
					});
					td.Actions.Add(new ExecAction(Environment.ProcessPath));

					td.Settings.RestartInterval = TimeSpan.FromMinutes(1);
					td.Settings.RestartCount = 3;
					td.Settings.StartWhenAvailable = true;
					// TimeSpan.Zero means no time limit, so the scheduler never stops the endless
					// serving loop.
					td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
					td.Settings.StopIfGoingOnBatteries = false;
					td.Settings.DisallowStartIfOnBatteries = false;

					ts.RootFolder.RegisterTaskDefinition(HardwareMonitorService.ScheduledTaskName, td);
				}

				// Looked up again because existingTask is still null when the task was just
				// registered.
				existingTask = ts.FindTask(HardwareMonitorService.ScheduledTaskName);
				existingTask!.Run();
				Log.Information("Install complete");
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Install failed");
				Environment.ExitCode = 1;
			}
		}
		else if (args.Contains("--uninstall", StringComparer.InvariantCultureIgnoreCase))
		{
			Log.Information("Starting uninstall...");
			try
			{
				using var ts = new TaskService();
				var existingTask = ts.FindTask(HardwareMonitorService.ScheduledTaskName);
				existingTask?.Stop();
				ts.RootFolder.DeleteTask(HardwareMonitorService.ScheduledTaskName, exceptionOnNotExists: false);
				Log.Information("Uninstall complete");
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Uninstall failed");
				Environment.ExitCode = 1;
			}
		}
		else
		{
			Log.Information("Starting");
			try
			{
				// Ends only through an exception, which reaches the catch below.
				while (true)
				{
					Log.Information("Creating PipeSecurity");
					var pipeSecurity = new PipeSecurity();
					// Lets any authenticated user, not only the account running this process, open
					// the pipe for reading and writing.
					pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
					Log.Information("Creating NamedPipe");
					// One server instance allows a single client at a time; buffer sizes of 0
					// leave sizing to the system.
					NamedPipeServerStream namedPipeServer = NamedPipeServerStreamAcl.Create(
						HardwareMonitorService.PipeName,
						PipeDirection.InOut,
						1,
						PipeTransmissionMode.Byte,
						PipeOptions.Asynchronous,
						0,
						0,
						pipeSecurity
					);
					Log.Information("Creating PipeServer");
					// The factory builds the service object answering calls; every instance shares
					// the static Computer.
					var server = new PipeServer<IHardwareMonitorService>(new HardwarePipeSerializer(), namedPipeServer, () => new HardwareMonitorService());
					Log.Information("Waiting for connection");
					await server.WaitForConnectionAsync().ConfigureAwait(false);
					Log.Information("Waiting for remote pipe to close");
					await server.WaitForRemotePipeCloseAsync().ConfigureAwait(false);
					Log.Information("Disposing pipe server");
					// Disposal frees the pipe name, since with one allowed instance the next
					// iteration could not create the pipe otherwise.
					server.Dispose();
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Serving failed");
				Environment.ExitCode = 1;
			}
		}

		Log.Information("Closing");
	}
}
