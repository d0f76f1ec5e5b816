/*
 * Adds an Assemble ribbon to Navisworks with Publish, Help and About commands. Publish reads
 * offsets and units from the first model, then collects the visible "File" items under each model
 * of the active document. Each item becomes a source-file object whose type depends on its
 * resolved extension and whose name is made unique. These are wrapped as documents and handed to a
 * publish wizard. The offsets, units and name list are shared static state: GetModelOffsets must
 * run before GetSourceFile reads them, and ExecuteCommand clears the name list after every
 * command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Assemble.Api.Publish;
using Assemble.Common.Publisher;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Commands;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.ViewModels;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Publisher.Navisworks.Extractors;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Document = Autodesk.Navisworks.Api.Document;
using Application = Autodesk.Navisworks.Api.Application;
using Group = Autodesk.Navisworks.Api.Group;
using NLog;


namespace Assemble.Publisher.Navisworks
{
    /// <summary>
    /// The command IDs declared here are the strings that ExecuteCommand and CanExecuteCommand
    /// switch on, so renaming one means changing it in all three places.
    /// </summary>
    [Plugin("CustomRibbonCommandHandler", "ADSK", DisplayName = "Assemble Ribbon")]
    [Strings("AssemblePublisher.name")]
    [RibbonLayout("AssemblePublisher.xaml")]
    [RibbonTab("ID_CustomTab_1", DisplayName = "Custom Tab 1 - non-localised")]
    [Command("ID_Button_Publish",
            DisplayName = "Publish",
            ToolTip = "Publish model information to Assemble",
            ExtendedToolTip = "Publish the current Navisworks model information to Assemble")]
    [Command("ID_Button_Help",
            DisplayName = "Help",
            ToolTip = "Get help with the Assemble Publisher for Autodesk Navisworks.")]
    [Command("ID_Button_About",
            DisplayName = "About",
            ToolTip = "View Assemble product information.")]
    public class CustomRibbonCommandHandler : CommandHandlerPlugin
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These stay NaN until GetModelOffsets runs. After that they hold the minimum corner
        /// passed to every source-file constructor in GetSourceFile.
        /// </summary>
        public static double _offsetX = Double.NaN;
        public static double _offsetY = Double.NaN;
        public static double _offsetZ = Double.NaN;

        /// <summary>
        /// One client instance is created once and passed into every PublishModel the plugin
        /// builds.
        /// </summary>
        private static readonly AssemblePublishingClient PublishingClient = new AssemblePublishingClient();

        /// <summary>
        /// Holds the unique names given out during one Publish command, so GetSourceFile can detect
        /// clashes. It is emptied at the end of ExecuteCommand.
        /// </summary>
        private static List<String> Filenames = new List<string>();

        /// <summary>
        /// Stays at feet until GetModelOffsets sees a root with a non-null Model.
        /// </summary>
        private static Units _modelUnits = Units.Feet;

        public const string PLUGIN_NAME = "Navisworks";

        /// <summary>
        /// Logging and host info are set up before the base load. The host version is formatted as
        /// "major.minor" from the runtime version.
        /// </summary>
        protected override void OnLoaded()
        {
            LogUtil.InitializeLogger(PLUGIN_NAME, null);

            AddInHostInfo.Initialize(AddInHostInfo.ProductNames.Navisworks, PLUGIN_NAME, Application.Version.RuntimeMajor + "." + Application.Version.RuntimeMinor);

            base.OnLoaded();
        }
        /// <summary>
        /// Dispatches a ribbon command by its ID and always returns 0. Any exception is written to
        /// the console rather than rethrown, so the name list is cleared whether or not the command
        /// succeeded.
        /// </summary>
        public override int ExecuteCommand(string commandId, params string[] parameters)
        {
            try
            {
                switch (commandId)
                {
                    case "ID_Button_Publish":

                        // Publishing only starts when there is an active document with at least
                        // one model. Otherwise the button silently does nothing.
                        if (Application.ActiveDocument != null && Application.ActiveDocument.Models != null && Application.ActiveDocument.Models.Count > 0)
                        {
                            Logger.Log(LogLevel.Trace, AddInHostInfo.CurrentHostInfo.ToString());
                            Logger.Info(Application.Version.RuntimeProductName);
                            Logger.Info("Loading Assemble Plug-In");

                            // export the Navisworks model

                            PublishCurrentModel();
                        }
                        break;

                    case "ID_Button_Help":
                        Process.Start(new ProcessStartInfo(@"https://help.autodesk.com/view/ASSEMBLEPRODUCTS/ENU/"));
                        break;

                    case "ID_Button_About":
                        new AboutCommand().Execute(null);
                        break;
                }
            }
            catch (Exception x)
            {
                System.Console.WriteLine(x);
            }
            // Clearing here lets the next publish start numbering from scratch. Without it, a
            // second run would rename every file with a "_1" suffix.
            Filenames.Clear();
            return 0;
        }

        /// <summary>
        /// Builds the list of file items, turns each into a document, and opens the publish wizard.
        /// It returns early on cancellation or when no documents result.
        /// </summary>
        private static void PublishCurrentModel()
        {
            IEnumerable<ModelItem> models;
            try
            {
                models = GetModelsToPublish().ToList();
            }
            catch (OperationCanceledException)
            {
                // The logic that cancels the operation is already handled.
                // This catch will prevent crashing if the final message box shows another cancel.
                return;
            }

            // GetDocuments is a lazy iterator, so ToList is where GetSourceFile actually runs for
            // each item and fills the name list, in item order.
            var documents = GetDocuments(models).ToList();
            if (!documents.Any())
            {
                Logger.Trace("Current document appears to be empty. Notifying user and exiting.");
                MessageBox.Show("The current file appears to not contain any items and cannot be published to Assemble.", "Assemble", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // If any one document has forceOffset set, all of them get it. For example, with three
            // documents where only the second is flagged, all three end up flagged, so they share
            // one offset setting.
            var valid = true;
            foreach (var d in documents)
            {
                if (d.SourceFile.forceOffset)
                {
                    valid = false;
                }
            }

            if (!valid)
            {
                foreach (var d in documents)
                {
                    d.SourceFile.forceOffset = true;
                }
            }

            try
            {
                // The bootstrapper instance is discarded, so only its constructor's effects matter
                // before the view model is built.
                new PublisherBootstrapper();
                var viewModel = new NavisWorksPublishWizardViewModel(new PublishModel("Navisworks Publisher", documents, PublishingClient));

                Logger.Info("Launch Publisher");
                new PublishWizard().LaunchPublisher(viewModel);
            }
            catch (Exception x)
            {
                // A failure while building or launching the wizard is only logged. The user sees
                // no message.
                Logger.Error(x);
            }
        }

        /// <summary>
        /// Resets the offsets to zero, then takes the bounding-box minimum of the first descendant
        /// with triangle geometry. For example, a minimum of (10.5, -3, 0) becomes the three
        /// offsets. The loop breaks after that first match even when its box is null, leaving
        /// zeros.
        /// </summary>
        public static void GetModelOffsets(ModelItem root)
        {
            _offsetX = 0;
            _offsetY = 0;
            _offsetZ = 0;

            foreach (var mi in root.Descendants.Where(x => x.HasGeometry && x.Geometry.PrimitiveTypes == PrimitiveTypes.Triangles))
            {
                if (mi.Geometry.BoundingBox != null)
                {
                    _offsetX = mi.Geometry.BoundingBox.Min.X;
                    _offsetY = mi.Geometry.BoundingBox.Min.Y;
                    _offsetZ = mi.Geometry.BoundingBox.Min.Z;
                }

                break;
            }

            if (root.Model != null)
            {
                // An SVF source is treated as meters regardless of the model's own units. When
                // Model is null, units keep their previous value.
                if (GetFileExtension(Path.GetFileName(root.Model.SourceFileName), root.Model.FileName).Equals(".svf"))
                {
                    _modelUnits = Units.Meters;
                }
                else
                {
                    _modelUnits = root.Model.Units;
                }
            }
        }

        /// <summary>
        /// Lazily maps each root item to a document around its source file, skipping any item whose
        /// source file is null.
        /// </summary>
        private static IEnumerable<NavisworksDocument> GetDocuments(IEnumerable<ModelItem> rootItems)
        {
            foreach (var root in rootItems)
            {
                var sourceFile = GetSourceFile(root);
                if (sourceFile != null)
                {
                    yield return new NavisworksDocument(sourceFile);
                }
            }
        }

        /// <summary>
        /// Returns the lower-cased extension of the source name. When that is empty or a Navisworks
        /// container (.nwd, .nwc, .nwf) and a file name is supplied, the file name's extension is
        /// used instead. For example, ("site.nwc", "site.rvt") gives ".rvt", while ("site.nwc", "")
        /// gives ".nwc".
        /// </summary>
        public static string GetFileExtension(string sourceFileName, string fileName = "")
        {
            var ext = (Path.GetExtension(sourceFileName))?.ToLower();
            if (ext == "" || ext == ".nwd" || ext == ".nwc" || ext == ".nwf")
            {
                if (fileName != string.Empty)
                {
                    ext = Path.GetExtension(fileName).ToLower();
                }
            }

            return ext;
        }

        /// <summary>
        /// Chooses a display name, reserves a unique name, and then picks the source-file class
        /// from the resolved extension. Some classes are re-checked through flags on a first probe
        /// object.
        /// </summary>
        private static ISourceFile GetSourceFile(ModelItem root)
        {
            var fileName = Path.GetFileName(root.Model.SourceFileName);
            var ext = GetFileExtension(fileName, root.Model.FileName);
            // For an .nwf source the name comes from Model.FileName instead. The extension was
            // already resolved above from both names.
            if (Path.GetExtension(fileName).ToLower().Equals(".nwf"))
            {
                fileName = Path.GetFileName(root.Model.FileName);
            }

            // Setting this environment variable to "true", in any letter case, makes the root
            // item's display name win over both file names.
            var assembleUseRootDisplayName = Environment.GetEnvironmentVariable("AssembleNavisUseRootDisplayName");
            if (assembleUseRootDisplayName != null && assembleUseRootDisplayName.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                fileName = Path.GetFileName(root.DisplayName);
            }
            
            // Every source file must be uniquely named to avoid conflicts in Assemble
            var counter = 1;
            var checkName = fileName;

            // The suffix uses the resolved extension, not the name's own one. For example, a
            // second "site.nwc" whose ext resolved to ".rvt" becomes "site_1.rvt", and a third
            // becomes "site_2.rvt" because "site_1.rvt" is already taken.
            while (Filenames.Contains(checkName))
            {
                var name = Path.GetFileNameWithoutExtension(fileName);
                checkName = $@"{name}_{counter}{ext}";
                ++counter;
            }

            // The reserved name is passed as the second name argument to every constructor below,
            // next to fileName.
            Filenames.Add(checkName);

            ISourceFile sourceFIle = null;

            // For SVF, the name is rebuilt from the display name with embedded extensions turned
            // into suffixes. For example, "Tower.rvt" becomes "Tower-rvt".
            if (ext.Equals(".svf"))
            {
                fileName = root.DisplayName;

                // Keep original extension in SVF file names to avoid later mapping confusion
                fileName = fileName.Replace(".rvt", "-rvt");
                fileName = fileName.Replace(".dwg", "-dwg");
                fileName = fileName.Replace(".ifc", "-ifc");
                fileName = fileName.Replace(".nwc", "-nwc");
                                
                sourceFIle = new SvfSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);
                // The SVF object is kept only when it reports Revit, Revit IFC or DWG content.
                // Otherwise it falls back to a generic file with an empty extension.
                if (sourceFIle.isRevit || sourceFIle.isRevitIFCv2 || sourceFIle.isRevitIFCv3 || sourceFIle.isDwg)
                {
                    Logger.Info("Found a SVF source file");
                    return sourceFIle;
                }
                else
                {
                    Logger.Info("Found other source file");
                    return new GenericSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ, "");
                }
            }
            else
            {
                switch (ext)
                {

                    case ".rvt":                        
                        Logger.Info("Found a Revit source file");
                        return new RevitSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);

                    // A container extension reaches this case only when the file name gave no
                    // better one. The generic probe is checked for Rhino first, then Revit, then
                    // DWG; the first match replaces it, and if none match the generic object is
                    // returned.
                    case ".nwc":
                    case ".nwd":
                    case ".nwf":

                        sourceFIle = new GenericSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ, ext);
                        if (sourceFIle.isRhino)
                        {
                            Logger.Info("Found Rhino source file");
                            sourceFIle = new RhinoSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);
                        }
                        else if (sourceFIle.isRevit)
                        {
                            Logger.Info("Found Revit source file");
                            sourceFIle = new RevitSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);
                        }
                        else if (sourceFIle.isDwg)
                        {
                            Logger.Info("Found DWG source file");
                            sourceFIle = new AutoCadSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);
                        }
                        return sourceFIle;

                    case ".dwg":
                        Logger.Info("Found an AutoCAD (dwg) source file");
                        return new AutoCadSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);

                    case ".ifc":                        
                        Logger.Info("Found an IFC source file");

                        // An IFC file that reports Revit origin is replaced by a Revit source file
                        // marked with isIFC.
                        sourceFIle = new IfcSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);
                        if (sourceFIle.isRevit)
                        {
                            sourceFIle = new RevitSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ)
                            {
                                isIFC = true
                            };
                        }

                        return sourceFIle;

                    // Both extensions map to the same MicroStation class.
                    case ".dgn":
                    case ".prp":
                        Logger.Info("Found a MicroStation source file");
                        return new MicroStationSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);

                    case ".vue":
                        Logger.Info("Found a SmartPlant 3D (vue) source file");
                        return new SmartPlantSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);

                    case ".rvm":
                        Logger.Info("Found a PDMS (rvm) source file");
                        return new PDMSSourceFile2(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);

                    case ".3dm":
                        Logger.Info("Found Rhino source file");
                        return new RhinoSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ);

                    // This case also covers an empty extension, for example a name with no
                    // extension when the file name gave none either.
                    default:
                        Logger.Info("Found other source file");
                        return new GenericSourceFile(root, _modelUnits, fileName, checkName, _offsetX, _offsetY, _offsetZ, "");
                }
            }
        }

        /// <summary>
        /// Always uses the first open document, not necessarily the active one.
        /// </summary>
        private static IEnumerable<ModelItem> GetModelsToPublish()
            => GetModelsToPublish(Application.Documents.First());

        /// <summary>
        /// Offsets and units come from the first model of the given document, but the file items
        /// are gathered from every model of the active document.
        /// </summary>
        private static IEnumerable<ModelItem> GetModelsToPublish(Document document)
        {
            // This must run before GetSourceFile, which reads the offsets and units that it sets.
            GetModelOffsets(document.Models.First().RootItem);

            IList<ModelItem> allModels = new List<ModelItem>();

            Document activeDocument = Application.ActiveDocument;

            Logger.Info("Get source file list");
            foreach (Model model in activeDocument.Models)
            {
                allModels.AddRange(GetDocumentFiles(model.RootItem));
            }

            return allModels;
        }
        
        /// <summary>
        /// Walks one level of visible children and keeps those classed "File". When a File's first
        /// child is also a File, it recurses into it. For example, A with leaf Files B and C yields
        /// [B, C]. A hidden item yields nothing.
        /// </summary>
        private static List<ModelItem> GetDocumentFiles(ModelItem modelItem)
        {
            List<ModelItem> result = new List<ModelItem>();

            if (modelItem.IsHidden == true)
            {
                return result;
            }

            foreach (ModelItem childItem in modelItem.Children.Where(c => c.IsHidden == false))
            {
                if (childItem.ClassDisplayName.CompareTo("File") == 0)
                {
                    // Only the first child is inspected to decide whether a File is a container of
                    // further Files.
                    if (childItem.Children.FirstOrDefault() != null && childItem.Children.FirstOrDefault().ClassDisplayName.CompareTo("File") == 0)
                    {
                        var items = GetDocumentFiles(childItem);
                        result.AddRange(items);
                    }
                    else
                    {
                        result.Add(childItem);
                    }
                }
            }

            // When no child qualified, a visible File item stands for itself. For example, a
            // single-file model yields [root].
            if (result.Count == 0 && modelItem.ClassDisplayName.CompareTo("File") == 0 && modelItem.IsHidden == false)
            {
                result.Add(modelItem);
            }

            return result;
        }

        /// <summary>
        /// Publish is enabled only while a document is active; its visibility and checked state
        /// keep CommandState defaults. All other commands are always visible, enabled and
        /// unchecked.
        /// </summary>
        public override CommandState CanExecuteCommand(string commandId)
        {
            var state = new CommandState();

            if (commandId == "ID_Button_Publish")
            {
                state.IsEnabled = Application.ActiveDocument != null;
            }
            else
            {
                state.IsVisible = true;
                state.IsEnabled = true;
                state.IsChecked = false;
            }

            return state;
        }

        /// <summary>
        /// Shows the command ID in a message box and reports the help as handled.
        /// </summary>
        public override bool TryShowCommandHelp(string commandId)
        {
            MessageBox.Show("Showing Help for command with the Id " + commandId);
            return true;
        }

        /// <summary>
        /// The custom tab is offered in every context.
        /// </summary>
        public override bool CanExecuteRibbonTab(string ribbonTabId)
        {
            return true;
        }
        /// <summary>
        /// Opens each .nwf in the top level of the folder and writes its models to a .json file
        /// with the same base name. The export runs once per collected item against the same path.
        /// Exceptions are caught and only their message is read.
        /// </summary>
        private static void GenerateTestSet(string filePath)
        {
            try
            {
                var files = Directory.GetFiles(filePath, "*.nwf");
                foreach (var file in files)
                {
                    // The items come from the active document after the open. GetModelsToPublish
                    // also updates the static offsets and units.
                    if (Application.ActiveDocument.TryOpenFile(file))
                    {
                        var document = Application.ActiveDocument;
                        var ext = Path.GetExtension(file);
                        var jfile = file.Replace(ext, ".json");

                        foreach (ModelItem modelItem in GetModelsToPublish(document).ToList())
                        {
                            NavisworksToJson.ToJson(modelItem.Model, jfile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var error = ex.Message;
            }
        }
    }
}
