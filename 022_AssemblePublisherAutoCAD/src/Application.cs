/*
 * Loads the plug-in into AutoCAD. Initialize sets up host info, logging, assembly resolution, an
 * unhandled-exception logger and the thread executors, then waits for the ribbon palette set to be
 * created. When that happens, the Assemble tab is installed once through a one-second
 * DispatcherTimer that polls until the ribbon has tabs. The tab holds a publish button bound to
 * the shared static publish command, plus Help and About buttons. The Assemble_Publish and
 * Assemble_AddRibbon command-line commands reach the same publish command and ribbon installer.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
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
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using NLog;

namespace Assemble.Publisher.AutoCAD
{
    public class Application : PublisherApplication, IExtensionApplication
    {
        public const string PLUGIN_NAME = "AutoCAD";
        public const string LOG_NAME = "AutoCAD";
        protected static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Initialize, so Bootstrapper is null before that.
        /// </summary>
        private static PublisherBootstrapper _Bootstrapper;
        /// <summary>
        /// Static, so the palette-set event installs the ribbon at most once per process even if
        /// the event fires again.
        /// </summary>
        private static bool _ribbonPanelCreated;
        private static readonly ICommand PublishCommand;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public static PublisherBootstrapper Bootstrapper => _Bootstrapper;

        static Application()
        {
            // The command gets a delegate rather than a document, so it reads the active document
            // each time it runs, not at load time.
            PublishCommand = new CreateModelInventoryCommand(() => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
            ParameterBuilder = new ParameterBuilder();
        }

        public static IParameterCreator ParameterBuilder { get; private set; }

        /// <summary>
        /// Installs the tab straight away and reads the palette set directly, without the readiness
        /// polling of ExecuteWhenReady.
        /// </summary>
        [CommandMethod("Assemble_AddRibbon")]
        public void AddAssembleRibbon() => InstallAssembleRibbon();


        [CommandMethod("Assemble_Publish")]
        public void Publish() => PublishCommand.Execute(null);


        /// <summary>
        /// Called by AutoCAD when the assembly loads. Any failure inside is logged and rethrown, so
        /// the success message is written only after every step has completed.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Ensure there is no cloud service override
                try
                {
                    // Only the user-level variable is checked and removed. A failure to read or
                    // clear it is swallowed, so loading continues.
                    var authOverride = Environment.GetEnvironmentVariable("AssembleCloudServicesUI", EnvironmentVariableTarget.User);
                    if (authOverride != null)
                    {
                        Environment.SetEnvironmentVariable("AssembleCloudServicesUI", null, EnvironmentVariableTarget.User);
                    }
                }
                catch (Exception)
                {
                    // empty catch because there may be a security issue here and we don't want to block
                }

                var autoCad = new AutoCadHostInfo();

                // Host info is registered before the logger is initialised, and it is traced right
                // after.
                AddInHostInfo.Initialize(AddInHostInfo.ProductNames.AutoCad,
                    autoCad.AutoCadFlavor,
                    autoCad.AutoCadVersion);

                LogUtil.InitializeLogger(LOG_NAME);
                Logger.Trace(AddInHostInfo.CurrentHostInfo);
                Logger.Info("Loading Assemble Plug-In");


                InitializeAssemblyResolution();

                // The handler only logs, using the exception overload when the thrown object is an
                // Exception and the raw object otherwise.
                AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    if (ex != null)
                    {
                        Logger.Warn(ex, "The AppDomain encountered an unhandled exception.");
                    }
                    else
                    {
                        Logger.Warn("The AppDomain encountered an unhandled exception.\r\n{0}", e.ExceptionObject);
                    }
                };

                // The executor gets this instance's cancellation token.
                HostExecute.Initialize(new AutoCADThreadExecutor(_cancellation.Token));

                _Bootstrapper = new PublisherBootstrapper(new NonThreadedWpfExecutor());

                // The ribbon is not built here. The tab is added from this event once AutoCAD has
                // created the palette set.
                RibbonServices.RibbonPaletteSetCreated += RibbonServices_RibbonPaletteSetCreated;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize Assemble AutoCAD Plug-In");
                throw;
            }
            Logger.Info("Succesfully initialized Assemble AutoCAD Plug-In");
        }

        /// <summary>
        /// Defers installation to ExecuteWhenReady, because the palette set can exist before its
        /// control and tabs do.
        /// </summary>
        private void RibbonServices_RibbonPaletteSetCreated(object sender, EventArgs e)
        {
            if (!_ribbonPanelCreated)
            {
                _ribbonPanelCreated = true;
                ExecuteWhenReady(InstallAssembleRibbon);
            }
        }

        /// <summary>
        /// Nothing is undone on unload; event handlers stay subscribed.
        /// </summary>
        public void Terminate()
        {
        }

        public void InstallAssembleRibbon()
        {
            Logger.Info("Initializing Assemble Ribbon");

            InstallAssembleRibbon(RibbonServices.RibbonPaletteSet.RibbonControl.Tabs);

            Logger.Info("Done Initializing Assemble Ribbon");
        }

        /// <summary>
        /// Builds a tab with one panel holding the large publish button, a separator, and a flow
        /// panel stacking Help and About. The tab is appended to the given collection, so each call
        /// adds another Assemble tab.
        /// </summary>
        public void InstallAssembleRibbon(ObservableCollection<RibbonTab> tabs)
        {
            Logger.Info("Creating ribbon buttons");

            var publishModelButton = new RibbonButton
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
                Orientation = System.Windows.Controls.Orientation.Vertical,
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
                Orientation = System.Windows.Controls.Orientation.Horizontal,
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
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                CommandHandler = new AboutCommand()
            };

            Logger.Info("Creating ribbon sub-panels");

            var publishButtonPanel = new RibbonFlowPanel();
            var subPanelSource = new RibbonSubPanelSource();
            subPanelSource.Items.Add(helpButton);
            subPanelSource.Items.Add(aboutButton);
            publishButtonPanel.Source = subPanelSource;

            Logger.Info("Adding ribbon sub-panels to ribbon source");

            var publishModelSource = new RibbonPanelSource();
            publishModelSource.Items.Add(publishModelButton);
            publishModelSource.Items.Add(new RibbonSeparator());
            publishModelSource.Items.Add(publishButtonPanel);
            publishModelSource.Title = "Assemble";

            Logger.Info("Creating ribbon main panel");

            var panel = new RibbonPanel
            {
                Source = publishModelSource
            };

            Logger.Info("Creating ribbon tab");

            var tab = new RibbonTab
            {
                Name = "AssembleTab",
                Title = "Assemble",
                Description = "Assemble",
                Id = "AssembleTabId"
            };

            Logger.Info("Adding Assemble ribbon tab");

            tab.Panels.Add(panel);
            tabs.Add(tab);

            Logger.Info("Done adding Assemble ribbon tab");

            // Marks every unobserved task exception as observed, so the runtime's escalation
            // policy does not act on it. Each call of this method adds one more handler.
            TaskScheduler.UnobservedTaskException += (sender, e) => { e.SetObserved(); };
        }

        /// <summary>
        /// Polls once a second until the ribbon palette set, its control and at least one tab
        /// exist, then runs action once. The timer is stopped before the action runs. hasExecuted
        /// is set in finally, so an action that throws is logged and not retried. On the 31st tick,
        /// about 31 seconds in, polling stops and an error is logged.
        /// </summary>
        public void ExecuteWhenReady(Action action)
        {
            Logger.Debug("Starting timer to load ribbon");

            var timer = new DispatcherTimer();
            var count = 0;
            var hasExecuted = false;

            timer.Tick += (sender, e) =>
            {
                Logger.Debug("Ribbon task timer tick");

                // The timer object is the lock guarding count and hasExecuted, which the tick
                // handler reads and updates on every tick.
                lock (timer)
                {
                    var palette = RibbonServices.RibbonPaletteSet;
                    var hasPalette = palette != null;
                    var hasControl = hasPalette && palette.RibbonControl != null;
                    var hasTabs = hasControl && palette.RibbonControl.Tabs != null;
                    var tabsCount = hasTabs ? palette.RibbonControl.Tabs.Count : 0;
                    Logger.Debug("Ribbon (tick={0}): HasExec={1} Palette={2} Control={3} Tabs={4} TabsCount={5}", count, hasExecuted, hasPalette, hasControl, hasTabs, tabsCount);

                    if (!hasExecuted && hasPalette && hasControl && hasTabs && tabsCount > 0)
                    {
                        timer.Stop();
                        try
                        {
                            Logger.Trace("Attempting timer action");
                            action();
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

                    count++;
                    if (count > 30)
                    {
                        Logger.Error("Timeout initializing Assemble Ribbon");
                        timer.Stop();
                    }
                }
            };

            // One second; the first tick comes after one interval, not immediately on Start.
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();

            Logger.Debug("Timer started");
        }
    }
}
