/*
 * Registers the Revit add-in. Startup sets up host info, logging, capability detection, the queued
 * executor for Revit API work, a WPF application object, global exception logging, and a ribbon
 * panel with four buttons. If the assemble.batch environment variable names an existing file,
 * startup also runs an automated publish from that batch and then ends the Revit process. A
 * handler on Revit's dialog event answers certain print prompts automatically. The static
 * Bootstrapper and AccelerateDwfxExport values are filled during startup for use elsewhere.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Assemble.Api;
using Assemble.Api.Publishing;
using Assemble.Common.Extensions;
using Assemble.Common.Publisher;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Revit.Commands;
using Assemble.Publisher.Revit.Services;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;

namespace Assemble.Publisher.Revit
{
	/// <summary>
	///     Application
	/// </summary>
	public class Application : PublisherApplication, IExternalApplication
	{
		/// <summary>
		///     The plugin name.
		/// </summary>
		public const string PLUGIN_NAME = "Revit";

		/// <summary>
		///     The log name.
		/// </summary>
		public const string LOG_NAME = "Revit";

		/// <summary>
		/// Assigned inside Initialize's try block, so it stays null until OnStartup runs, and also
		/// if an exception occurs before that assignment.
		/// </summary>
		private static PublisherBootstrapper _bootstrapper;

		/// <summary>
		///     The logger.
		/// </summary>
		protected static Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Matches eight digits, an underscore, four digits and an optional parenthesized suffix;
		/// for 11111111_0800(x64) the build group is 0800.
		/// </summary>
		private static readonly Regex BuildExpression =
			new Regex(@"(?<date>\d\d\d\d\d\d\d\d)_(?<build>\d\d\d\d)(\([^\)]+\))?", RegexOptions.Compiled);

		/// <summary>
		/// 	Gets the bootstrapper
		/// </summary>
		public static PublisherBootstrapper Bootstrapper
		{
			get { return _bootstrapper; }
		}
		
		/// <summary>
		///		Indicates whether or not Accelerated DWFx Export is available.
		/// </summary>
		public static bool AccelerateDwfxExport { get; private set; }

		/// <summary>
		/// Its token is handed to the ExternalEventExecutor when InitializeHostExecution constructs
		/// it.
		/// </summary>
		private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

		/// <summary>
		///     Initializes the execution thread.
		/// </summary>
		private void InitializeHostExecution()
		{
			// Routes HostExecute work through an ExternalEventExecutor, which runs queued items
			// inside Revit's external event callback, where the Revit API may be called.
			HostExecute.Initialize(new ExternalEventExecutor(_cancellation.Token));
		}
        
		/// <inheritdoc />
		public Result OnStartup(UIControlledApplication application)
		{
			// Initialize must run first because it sets up logging and creates the bootstrapper
			// that the batch branch below uses.
			Initialize(application);
			Logger.Info($"Revit Publisher v{Assembly.GetExecutingAssembly().GetName().Version}");

			// Batch mode starts only when this variable is non-empty and points to an existing
			// file; otherwise Revit continues in normal interactive use.
			var batchFile = Environment.GetEnvironmentVariable("assemble.batch");
			if (!string.IsNullOrEmpty(batchFile) && File.Exists(batchFile))
			{
				var batch =
					JsonConvert.DeserializeObject<BatchInfo>(File.ReadAllText(batchFile), JsonConfiguration.Settings);
				var svc = new RevitPublishingService(application);
				// OnStartup returns without waiting for the publish. The continuation runs whether
				// the publish finished or faulted: it logs, waits two seconds, then kills the
				// Revit process.
				_bootstrapper.LaunchAutomatedPublishAsync(new AutomatedPublishModel(svc, batch))
					.ContinueWith(t =>
					{
						Logger.Info("Finished batch publishing, closing Revit");
						Thread.Sleep(2000);
						Process.GetCurrentProcess().Kill();
					});
			}

			return Result.Succeeded;
		}

		/// <summary>
		/// A failure while probing is logged as a warning and leaves AccelerateDwfxExport at its
		/// default of false, so startup continues.
		/// </summary>
		private void InitializeCapabilities(UIControlledApplication application)
		{
			try
			{
				AccelerateDwfxExport = GetAccelerateDwfxExportCapability(application);
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Error initializing capabilities");
			}
		}

		/// <summary>
		/// A registry value of 0 turns the capability off. Otherwise the Revit version decides:
		/// above 2016 is on, 2016 needs build 715 or later, and earlier or unparseable versions are
		/// off.
		/// </summary>
		private bool GetAccelerateDwfxExportCapability(UIControlledApplication application)
		{
			using (var key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Assemble Systems\InstalledProducts\Ralvevex\AddIn",
				       RegistryKeyPermissionCheck.ReadSubTree))
			{
				if (key != null)
				{
					if (key.GetValueNames().Contains("AccelerateDwfxExport"))
					{
						try
						{
							// Any non-zero value falls through to the version check. So does a
							// value that is not an int, because the cast throws and the empty
							// catch swallows it.
							if ((int)key.GetValue("AccelerateDwfxExport") == 0)
							{
								return false;
							}
						}
						catch
						{
							// If it doesn't exist, just fall through and check the actual version
						}
					}
				}
			}

			// A version string that does not parse leaves versionNumber at 0, which ends in false.
			int.TryParse(application.ControlledApplication.VersionNumber, out int versionNumber);
			if (versionNumber > 2016)
			{
				return true;
			}

			if (versionNumber == 2016)
			{
				//20150508_1436(x64)
				var build = BuildExpression.Match(application.ControlledApplication.VersionBuild);
				// Example: a build group of 0800 parses to 800, which is at least 715, so the
				// result is true, while 0700 gives false. A build string that does not match the
				// pattern also gives false.
				if (build.Success && int.TryParse(build.Result("${build}"), out int buildNumber))
				{
					return buildNumber >= 715;
				}
			}

			return false;
		}

		/// <summary>
		///     Initializes the specified application.
		/// </summary>
		/// <param name="application">The application.</param>
		private void Initialize(UIControlledApplication application)
		{
			// Configure the Assemble Product Info.
			try
			{
				try
				{
					// Workaround for bug in ACE API loading
					if (Environment.GetEnvironmentVariable("AssembleCloudServicesUI", EnvironmentVariableTarget.User) != null)
					{
						Environment.SetEnvironmentVariable("AssembleCloudServicesUI", null, EnvironmentVariableTarget.User);
					}
				}
				catch (Exception)
				{
				}

				// Optional verbose log path. Host info is set before the logger is initialized so
				// the trace line below can print it.
				string verboseLoggingPath = Environment.GetEnvironmentVariable("assemble.log");
				AddInHostInfo.Initialize(AddInHostInfo.ProductNames.Revit, application.ControlledApplication.Product.ToString(),
					application.ControlledApplication.VersionNumber);
				LogUtil.InitializeLogger(LOG_NAME, verboseLoggingPath);
				Logger.Log(LogLevel.Trace, AddInHostInfo.CurrentHostInfo.ToString());
				InitializeCapabilities(application);
				InitializeAssemblyResolution();

				// RaiseEvent in the executor posts to Application.Current.Dispatcher, so the WPF
				// Application created below must exist before any work is queued.
				InitializeHostExecution();

				// A WPF Application is created only if none exists in the process;
				// OnExplicitShutdown stops it from shutting down when its last window closes.
				if (System.Windows.Application.Current == null)
				{
					new System.Windows.Application();
					System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
				}

				System.Windows.Application.Current.DispatcherUnhandledException += (sender, e) =>
				{
					Logger.Log(LogLevel.Error, "The application encountered an unhandled exception from the dispatcher.{0}",
						e.Exception.VerboseException());
				};
				System.Windows.Application.Current.Exit += (sender, e) =>
				{
					if (e.ApplicationExitCode != 0)
						Logger.Debug("The Application just shut down with ApplicationExitCode {0}", e.ApplicationExitCode);
				};
				// Thrown objects that are not System.Exception are logged by their own value,
				// because VerboseException needs an Exception.
				AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
				{
					if (e.ExceptionObject is Exception)
					{
						var exception = (e.ExceptionObject as Exception);
						Logger.Log(LogLevel.Error, "The AppDomain encountered an unhandled exception.{0}", exception.VerboseException());
					}
					else
					{
						Logger.Log(LogLevel.Error, "The AppDomain encountered a weird exception that isn't a System.Exception: {0}", e.ExceptionObject);
					}
				};

				_bootstrapper = new PublisherBootstrapper(null);

				// Build the ribbon.
				application.CreateRibbonTab("Assemble");
				var assembleRibbonPanel = application.CreateRibbonPanel("Assemble", "Assemble");

				// Each button names an assembly file and a full command class name, which Revit
				// uses to create the command when the button is pressed. These literal class names
				// must be kept in step with the command classes; the Help and About buttons use
				// typeof(...).FullName instead.
				var createModelInventoryButton = new PushButtonData("AssembleCreateModelInventory", "Publish",
					typeof(CreateModelInventoryCommand).Assembly.Location,
					"Assemble.Publisher.Revit.Commands.CreateModelInventoryCommand")
				{
					ToolTip = "Publish Revit model information to Assemble",
					LargeImage = ImageMedia.AssemblePublishIcon32,
					Image = ImageMedia.AssemblePublishIcon16,
					LongDescription = "Publish the current Revit model information to Assemble."
				};

				var updateContainerInformationButton = new PushButtonData("AssembleParameterUpdate", "Sync",
					typeof(UpdatePropertiesCommand).Assembly.Location,
					"Assemble.Publisher.Revit.Commands.UpdatePropertiesCommand")
				{
					ToolTip = "Synchronize Revit model properties from Assemble",
					LargeImage = ImageMedia.AssembleUpdateModelIcon32,
					Image = ImageMedia.AssembleUpdateModelIcon16,
					LongDescription = "Synchronize the current Revit model properties from Assemble."
				};
				var helpButton = new PushButtonData("AssembleHelp", "Help", typeof(HelpCommand).Assembly.Location,
					typeof(HelpCommand).FullName)
				{
					ToolTip = "Get help with the Assemble Publisher for Autodesk Revit",
					Image = ImageMedia.Help16
				};
				var aboutButton = new PushButtonData("AssembleAbout", "About", typeof(AboutCommand).Assembly.Location,
					typeof(AboutCommand).FullName)
				{
					ToolTip = "View Assemble product information",
					Image = ImageMedia.Info16
				};

				assembleRibbonPanel.AddItem(createModelInventoryButton);
				assembleRibbonPanel.AddItem(updateContainerInformationButton);
				assembleRibbonPanel.AddSeparator();
				assembleRibbonPanel.AddStackedItems(helpButton, aboutButton);

				// SetObserved marks each unobserved task exception as handled, after which it is
				// only logged.
				TaskScheduler.UnobservedTaskException += (sender, e) =>
				{
					e.SetObserved();
					if (e.Exception != null)
					{
						Logger.Log(LogLevel.Error, "A TaskScheduler exception bubbled to the Application where it was Observed.{0}",
							e.Exception.VerboseException());
					}
				};
			}
			catch (Exception)
			{
				// Any failure above skips all remaining setup steps, such as later ribbon buttons,
				// and only shows this dialog; OnStartup still reports success.
				TaskDialog.Show("Assemble", "There was an error loading the Assemble Revit application.", TaskDialogCommonButtons.Ok);
			}
			// Runs outside the try, so the dialog handler is attached even when the setup above
			// failed.
			SetupDialogHandlers(application);
		}

		/// <summary>
		/// UIControlledApplication is all OnStartup receives, so the UIApplication is obtained by
		/// invoking its non-public instance method getUIApplication through reflection.
		/// </summary>
		private UIApplication GetUIApplication(UIControlledApplication app)
		{
			var appType = app.GetType();
			var method = appType.GetMethod("getUIApplication", BindingFlags.NonPublic | BindingFlags.Instance);
			return (UIApplication)method.Invoke(app, null);
		}

		private void SetupDialogHandlers(UIControlledApplication application)
		{
			GetUIApplication(application).DialogBoxShowing += DismissDialog;
		}

		/// <summary>
		/// Only task dialogs are inspected. When the message mentions raster printing or print
		/// settings being used, the dialog is answered with result 1001 without user input.
		/// </summary>
		private void DismissDialog(object sender, Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs e)
		{
			var te = e as Autodesk.Revit.UI.Events.TaskDialogShowingEventArgs;
			if (te != null)
			{
				if (te.Message.Contains("use raster printing") || te.Message.Contains("print settings will be used"))
				{
					int i = 1001; // 1001 - Yes
					e.OverrideResult(i);
				}
			}
		}

		/// <summary>
		///     Handles Revit shutdown.
		/// </summary>
		public Result OnShutdown(UIControlledApplication application)
		{
			// No cleanup is performed on shutdown.
			return Result.Succeeded;
		}
	}
}
