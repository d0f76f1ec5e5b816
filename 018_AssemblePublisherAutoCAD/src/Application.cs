/*
 * AutoCAD extension entry point for the Assemble publisher. When the plug-in loads, Initialize
 * sets host information and logging, threading executors and the bootstrapper, then waits for the
 * ribbon palette set. The Assemble ribbon tab is added once the ribbon has tabs. The
 * Assemble_Publish and Assemble_AddRibbon commands and the ribbon's publish button go to the same
 * shared publish command. That command looks up the active document each time it runs.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

using System;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Assemble.Common.Publisher;
using Assemble.Publisher.AutoCAD.Commands;
using Assemble.Publisher.AutoCAD.Threading;
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.AutoCAD.Wrappers.ParameterCreation;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Commands;
using Assemble.Publisher.Common.Threading;

namespace Assemble.Publisher.AutoCAD
{
    public class Application : PublisherApplication, IExtensionApplication
    {
        public const string PLUGIN_NAME = "AutoCAD2025";
        public const string LOG_NAME = "AutoCAD";

        protected static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private static PublisherBootstrapper _Bootstrapper;

        public static PublisherBootstrapper Bootstrapper => _Bootstrapper;

        /// <summary>
        /// Static, so the ribbon is queued for installation at most once per AutoCAD session, even
        /// if more palette sets are created.
        /// </summary>
        private static bool _ribbonPanelCreated = false;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        /// <summary>
        /// The active document is supplied through a delegate, so each execution uses whichever
        /// drawing is active at that moment rather than the one at load time.
        /// </summary>
        private static readonly ICommand PublishCommand
            = new CreateModelInventoryCommand
            (
                () => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
            );

        static Application()
        {
            ParameterBuilder = new ParameterBuilder();
        }

        public static IParameterCreator ParameterBuilder { get;    private set; }

        /// <summary>
        /// Registered as an AutoCAD command. It installs the tab directly, without the once-flag or
        /// the readiness checks in ExecuteWhenReady.
        /// </summary>
        [CommandMethod("Assemble_AddRibbon")]
        public void AddAssembleRibbon()
        {
            InstallAssembleRibbon();
        }

        [CommandMethod("Assemble_Publish")]
        public void Publish()
        {
            PublishCommand.Execute(null);
        }

        /// <summary>
        /// AutoCAD calls this when the extension loads. Host information is initialised before the
        /// logger, and the logger before anything that logs. Any failure is logged and rethrown so
        /// that AutoCAD sees the load fail.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // This is to clean up an obsolete user environment variable.
                try
                {
                    // Failures while clearing the user variable are swallowed, so this cleanup
                    // never stops the plug-in from loading.
                    if (Environment.GetEnvironmentVariable("AssembleCloudServicesUI", EnvironmentVariableTarget.User) != null)
                    {
                        Environment.SetEnvironmentVariable("AssembleCloudServicesUI", null, EnvironmentVariableTarget.User);
                    }
                }
                catch (Exception)
                {
                }

                var hostInfo = new AutoCadHostInfo();

                AddInHostInfo.Initialize(
                    AddInHostInfo.ProductNames.AutoCAD,
                    hostInfo.AutoCadFlavor,
                    hostInfo.AutoCadVersion
                );

                LogUtil.InitializeLogger(LOG_NAME, null);

                Logger.Log(NLog.LogLevel.Trace, AddInHostInfo.CurrentHostInfo.ToString());
                Logger.Info("Loading Assemble Plug-In");

                InitializeAssemblyResolution();

                // Unhandled AppDomain exceptions are only logged; the handler does not change how
                // they are processed. Objects that are not exceptions are logged through their
                // string form.
                AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                {
                    var exception = e.ExceptionObject as Exception;
                    if (exception != null)
                    {
                        Logger.Warn(exception, "The AppDomain encountered an unhandled exception.");
                    }
                    else
                    {
                        Logger.Warn("The AppDomain encountered an unhandled exception.\r\n{0}", e.ExceptionObject);
                    }
                };
                
                // Host work goes through an executor tied to AutoCAD's thread, with a token owned
                // by this instance.
                HostExecute.Initialize(new AutoCADThreadExecutor(_cancellation.Token));
                _Bootstrapper = new PublisherBootstrapper(new NonThreadedWpfExecutor());

                // The ribbon may not exist yet during Initialize, so installation is deferred
                // until AutoCAD reports that a ribbon palette set was created.
                Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSetCreated += RibbonServices_RibbonPaletteSetCreated;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to initialize Assemble AutoCAD Plug-In");
                throw;
            }

            Logger.Info("Succesfully initialized Assemble AutoCAD Plug-In");
        }

        private void RibbonServices_RibbonPaletteSetCreated(object sender, EventArgs e)
        {
            if (!_ribbonPanelCreated)
            {
                // The flag is set before the deferred install runs, so a later event does not
                // queue it again, even if that install times out.
                _ribbonPanelCreated = true;
                ExecuteWhenReady(InstallAssembleRibbon);
            }
        }

        public void Terminate()
        {
        }

        public void InstallAssembleRibbon()
        {
            Logger.Info("Initializing Assemble Ribbon");
            // This reads the ribbon control's tabs directly and assumes the palette set and
            // control already exist.
            InstallAssembleRibbon(Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet.RibbonControl.Tabs);
            Logger.Info("Done Initializing Assemble Ribbon");
        }

        /// <summary>
        /// Builds one tab with a single panel. The panel holds the large publish button, a
        /// separator, and a flow panel holding the help and about buttons.
        /// </summary>
        public void InstallAssembleRibbon(System.Collections.ObjectModel.ObservableCollection<RibbonTab> tabs)
        {
            Logger.Info("Creating ribbon buttons");
            var publishButton = new RibbonButton()
            {
                ToolTip = "Publish AutoCAD model information to Assemble.",
                Size = RibbonItemSize.Large,
                LargeImage = ImageMedia.AssemblePublishIcon32,
                Image = ImageMedia.AssemblePublishIcon16,
                Description = "Publish the current AutoCAD model information to Assemble.",
                ShowText = true,
                ShowImage = true,
                Text = "Publish Model\r\nto Assemble",
                Id = "AssemblePublishButton",
                Orientation = Orientation.Vertical,
                CommandHandler = PublishCommand
            };

            var helpButton = new RibbonButton
            {
                ToolTip = "Help for Assemble AutoCAD Publisher",
                Size = RibbonItemSize.Standard,
                Image = ImageMedia.Help16,
                Description = "Help for Assemble AutoCAD Publisher",
                ShowImage = true,
                ShowText = true,
                Text = "Help",
                Id = "AssembleHelpButton",
                Orientation = Orientation.Horizontal,
                CommandHandler = new HelpCommand()
            };

            var aboutButton = new RibbonButton
            {
                ToolTip = "About Assemble AutoCAD Publisher",
                Size = RibbonItemSize.Standard,
                Image = ImageMedia.Help16,
                Description = "About Assemble AutoCAD Publisher",
                ShowImage = true,
                ShowText = true,
                Text = "About",
                Id = "AssembleAboutButton",
                Orientation = Orientation.Horizontal,
                CommandHandler = new AboutCommand()
            };

            Logger.Info("Creating ribbon sub-panels");
            var supportButtonPanel = new RibbonFlowPanel();
            var supportButtonPanelSource = new RibbonSubPanelSource();
            supportButtonPanelSource.Items.Add(helpButton);
            supportButtonPanelSource.Items.Add(aboutButton);

            supportButtonPanel.Source = supportButtonPanelSource;

            Logger.Info("Adding ribbon sub-panels to ribbon source");
            var panelSource = new RibbonPanelSource();
            panelSource.Items.Add(publishButton);
            panelSource.Items.Add(new RibbonSeparator());
            panelSource.Items.Add(supportButtonPanel);
            panelSource.Title = "Assemble";

            Logger.Info("Creating ribbon main panel");
            var panel = new RibbonPanel();
            panel.Source = panelSource;

            Logger.Info("Creating ribbon tab");
            var mainTab = new RibbonTab
            {
                Name = "AssembleTab",
                Title = "Assemble",
                Description = "Assemble",
                Id = "AssembleTabId"
            };
            Logger.Info("Adding Assemble ribbon tab");
            mainTab.Panels.Add(panel);

            tabs.Add(mainTab);
            Logger.Info("Done adding Assemble ribbon tab");
            // Unobserved task exceptions are marked observed so they do not escalate. Each call to
            // this method subscribes one more handler.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) => e.SetObserved();
        }

        /// <summary>
        ///     This is a weird hack that executes actions when the ribbon is available.
        /// </summary>
        /// <param name="action"></param>
        public void ExecuteWhenReady(Action action)
        {
            // Polls once a second on the dispatcher. The action runs on the first tick where the
            // palette set, its ribbon control and a non-empty tab collection all exist.
            Logger.Debug("Starting timer to load ribbon");
            var timer = new DispatcherTimer();
            var count = 0;

            var hasExecuted = false;

            timer.Tick += (sender, e) =>
            {
                Logger.Debug("Ribbon task timer tick");
                lock (timer)
                {
                    var palette = Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet;
                    var hasPalette = palette != null;
                    var hasControl = hasPalette && palette.RibbonControl != null;
                    var hasTabs = hasControl && palette.RibbonControl.Tabs != null;
                    var tabsCount = hasTabs ? palette.RibbonControl.Tabs.Count : 0;
                    Logger.Debug($"Ribbon (tick={count}): HasExec={hasExecuted} Palette={hasPalette} Control={hasControl} Tabs={hasTabs} TabsCount={tabsCount}");

                    if (!hasExecuted && hasPalette && hasControl && hasTabs && tabsCount > 0)
                    {
                        // The timer stops before the action runs. hasExecuted is set in finally,
                        // so a failing action is logged and never retried.
                        timer.Stop();
                        try
                        {
                            Logger.Trace("Attempting timer action");
                            action.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Error executing ribbon initialization");
                        }
                        finally
                        {
                            Logger.Debug("Set HasExec=true");
                            hasExecuted = true;
                        }
                    }

                    // After more than 30 ticks, about 30 seconds, polling gives up and the action
                    // never runs.
                    if (++count > 30)
                    {
                        Logger.Error("Timeout initializing Assemble Ribbon");

                        timer.Stop();
                    }
                }
            };

            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();
            Logger.Debug("Timer started");
        }
    }
}
