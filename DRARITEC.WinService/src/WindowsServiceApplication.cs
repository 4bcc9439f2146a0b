/*
 * Runs one executable as a Windows service, as a console program, or as its own installer, chosen
 * by command-line flags. A subclass supplies three hooks: one for console runs, and a start and
 * stop pair that a nested ServiceBase subclass calls when the service control manager starts,
 * stops or shuts down the service. RunApplicationOrService is the single entry point.
 * ServiceAborted works only after service mode has created the nested service.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.Configuration.Install;

namespace DRARITEC.WinService
{
	public abstract class WindowsServiceApplication
	{
		private WinService win_service = null;

		protected abstract void RunAsApplication();
		protected abstract void RunAsServiceStart();
		protected abstract void RunAsServiceStop();

		/// <summary>
		/// Passes installer-utility style switches to ManagedInstallerClass.InstallHelper for the
		/// running executable, named as the entry assembly's name plus .exe with no directory; a
		/// null log_file becomes an empty /LogFile= value.
		/// </summary>
		public static void install(bool log_to_console, string log_file, bool show_call_stack)
		{
			ManagedInstallerClass.InstallHelper(new string[] {
				"/LogToConsole=" + log_to_console.ToString(),
				"/LogFile=" + (log_file == null ? "": log_file),
				"/ShowCallStack=" + show_call_stack.ToString(),
				Assembly.GetEntryAssembly().GetName().Name + ".exe"
			});
		}

		/// <summary>
		/// Same switches as install plus /u, which selects the uninstall path.
		/// </summary>
		public static void uninstall(bool log_to_console, string log_file, bool show_call_stack)
		{
			ManagedInstallerClass.InstallHelper(new string[] {
				"/LogToConsole=" + log_to_console.ToString(),
				"/LogFile=" + (log_file == null ? "": log_file),
				"/ShowCallStack=" + show_call_stack.ToString(),
				"/u",
				Assembly.GetEntryAssembly().GetName().Name + ".exe"
			});
		}

		public void RunApplicationOrService(string service_name, string[] args)
		{	
			NiniMap.Initialize(args);

			// Registered before dispatching, so a crash in any mode, on any thread, is logged and
			// ends the process.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			try
			{
				// Flags are tested in this order, so --INSTALL wins if several are given; install
				// and uninstall wait for Enter and return without reaching Environment.Exit.
				if (Utils.ParameterPresent(args, "--INSTALL"))
				{
					Console.WriteLine("Installing service...");
					WindowsServiceApplication.install(false, null, false);
					Console.WriteLine("Service is installed.");
					Console.WriteLine(string.Format("You can now start the service using:   'net start {0}'", service_name));
					Console.WriteLine();
					Console.WriteLine("Press enter to exit");
					Console.ReadLine();
					return;
				}
				else if (Utils.ParameterPresent(args, "--UNINSTALL"))
				{
					Console.WriteLine("Uninstalling service...");
					WindowsServiceApplication.uninstall(false, null, false);
					Console.WriteLine("Service uninstalled. Press enter to exit");
					Console.ReadLine();
					return;
				}
				else if (Utils.ParameterPresent(args, "--FORCE_UNINSTALL"))
				{
					// The forced form swallows any uninstall error and does not wait for Enter, so
					// it can run unattended.
					Console.WriteLine("Uninstalling service...");
					try
					{ WindowsServiceApplication.uninstall(false, null, false); }
					catch { };
					return;
				}
				else 
				{
					if (Utils.ParameterPresent(args, "--CONSOLE"))
						RunInConsoleMode(args);
					else
						RunInServiceMode(service_name, args);
				}
			}
			catch (Exception e)
			{
				Log.Error("Fatal error: {0}", e);
				Console.WriteLine("Press enter key to exit");
				Console.ReadLine();
			}
			// Reached after console or service mode ends, or after a fatal error was logged; the
			// exit code is 0 in each of these cases.
			Environment.Exit(0);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			string error = e.ExceptionObject is Exception ? Log.GetFullExceptionDetails(e.ExceptionObject as Exception) : e.ToString();
			Log.Error("FATAL Error: unhandled exception {0}", error);
			Environment.Exit(-1);//Kill the entire program!
		}

		private void RunInServiceMode(string service_name, object args)
		{
			win_service = new WinService(
					service_name,
					new WinService.OnStartDelegate(RunAsServiceStart),
					new WinService.OnStopDelegate(RunAsServiceStop)
					);
			// Blocks until the service has stopped; control then returns to
			// RunApplicationOrService, which ends the process.
			ServiceBase.Run(win_service);
		}

		private void RunInConsoleMode(object args)
		{
			try
			{
				RunAsApplication();
			}
			catch (Exception e)
			{
				Log.Error("Fatal error in console mode: {0}", e);
				Console.WriteLine("Press enter key to exit");
				Console.ReadLine();
			}
		}

		/// <summary>
		/// win_service is set only in RunInServiceMode, so in console mode this dereferences null.
		/// The exit code is stored before Stop so it is reported when the service stops.
		/// </summary>
		public void ServiceAborted(int exit_code)
		{
			win_service.ExitCode = exit_code;
			//Stop the service
			win_service.Stop();
		}

		class WinService : ServiceBase
		{
			public delegate void OnStartDelegate();
			public delegate void OnStopDelegate();

			OnStartDelegate on_start = null;
			OnStopDelegate on_stop = null;

			public WinService(string service_name, OnStartDelegate start, OnStopDelegate stop)
			{
				this.ServiceName = service_name;
				on_start = start;
				on_stop = stop;

				// Needed for the system shutdown notification that OnShutdown handles to be
				// delivered.
				this.CanShutdown = true;
			}

			private void InitializeComponent()
			{
			}

			protected override void OnStart(string[] args)
			{
				base.OnStart(args);
				try
				{
					if (on_start != null)
					{
						on_start();
					}
				}
				catch (Exception e)
				{
					// The event log source is the service name; exit code 1 and the rethrow make
					// the start fail rather than leave the service running with no work.
					Log.Error("Fatal error while launching service: {0}", e);
					System.Diagnostics.EventLog.WriteEntry(this.ServiceName, Log.GetExceptionMessage(e), System.Diagnostics.EventLogEntryType.Error);

					this.ExitCode = 1;
					throw;
				}
			}

			protected override void OnStop()
			{
				base.OnStop();
				if (on_stop != null)
				{
					on_stop();
				}
			}

			protected override void OnShutdown()
			{
				Log.Warning("Shutdown system notification received");
				base.OnShutdown();

				// Reuses the normal stop path, so the subclass's stop hook also runs at system
				// shutdown.
				this.OnStop();
			}
		}	//class WinService
	}	//class WindowsServiceApplication
}	//namespace DRARITEC.WinService
