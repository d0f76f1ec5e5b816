using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Assemble.Publisher.Navisworks.Extractors;
using System.Windows.Forms;
using NLog;
using Assemble.Api.Publish;
using Assemble.Common.Publisher;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Commands;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
using Assemble.Publisher.Navisworks.Document;

namespace Assemble.Publisher.Navisworks
{
    //The plugin attribute specifies the plugin class which must derive from the CommandHandlerPlugin class.
    //See the namespace of the element name for the plugin in the plugins\\RibbonCommandHandler.xaml file.
    //The namespace is as for the .NET Framework and can be changed if not conflicting with assemble name,
    //developer GUID, or non-localisable plugin name.
    [Plugin("CustomRibbonCommandHandler", "ADSK", DisplayName = "Assemble Ribbon")]
    //The strings attribute specifies a resource file for localisable strings.
    [Strings("AssemblePublisher.name")]
    //The ribbon layout attribute specifies a xaml file for the ribbon layout.
    [RibbonLayout("AssemblePublisher.xaml")]
    //The ribbon tab attribute specifies the ribbon tabs defined in the ribbon layout file, 
    //and command attributes specifies each ribbon command.
    [RibbonTab("ID_CustomTab_1", DisplayName = "Custom Tab 1 - non-localised")]
    [Command("ID_Button_Publish"
      , DisplayName = "Publish"
      , ToolTip = "Publish model information to Assemble"
      , ExtendedToolTip = "Publish the current Navisworks model information to Assemble"
      )]
    [Command("ID_Button_Help"
      , DisplayName = "Help"
      , ToolTip = "Get help with the Assemble Publisher for Autodesk Navisworks.")]
    [Command("ID_Button_About"
      , DisplayName = "About"
      , ToolTip = "View Assemble product information.")]

    /// <summary>
    /// This code defines the plugin class and the methods used to extend the Navisworks UI and commands.
    /// </summary>
    public class CustomRibbonCommandHandler : CommandHandlerPlugin
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public const string PLUGIN_NAME = "Navisworks";

        protected override void OnLoaded()
        {
            // check if the cloud services UI environment variable is set and remove it
            // we are migrating to the WinForms WebBrowser component and the variable isn't compatible
            try
            {
                var varName = "AssembleCloudServicesUI";
                // Only the per-user value is checked and cleared. Any failure while doing this is
                // ignored so that loading goes on.
                var trueValue = System.Environment.GetEnvironmentVariable(varName, EnvironmentVariableTarget.User);
                if (trueValue != null)
                    System.Environment.SetEnvironmentVariable(varName, null, EnvironmentVariableTarget.User);
            }
            catch (Exception) { }
            // this method is a dirty hack to force the DesktopConnector assemblies to load
            // essentially this will realign the host app directory with the app domain resolution path
            // this allows us to only reference Assemble.Desktop.Connector.dll instead of referencing all child assemblies
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // Culture resource requests return null so the host can fall back to its default
                // resources.
                var name = new AssemblyName(e.Name).Name;

                // skip satellite culture assmbly type requests
                if (name.EndsWith(".resources")) return null;
                var path = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                var hostDir = Path.GetDirectoryName(path);
                // The requested assembly is looked up next to this plugin's own dll, wherever the
                // host was started from.
                var dllPath = Path.Combine(hostDir, name + ".dll");
                if (File.Exists(dllPath)) return Assembly.LoadFrom(dllPath);
                return null;
            };
            Assemble.Publisher.Common.LogUtil.InitializeLogger(PLUGIN_NAME);
            AddInHostInfo.Initialize(AddInHostInfo.ProductNames.Navisworks, PLUGIN_NAME, Autodesk.Navisworks.Api.Application.Version.RuntimeMajor.ToString() + "." + Autodesk.Navisworks.Api.Application.Version.RuntimeMinor.ToString());
            base.OnLoaded();
        }

        public static AssemblePublishingClient PublishingClient { get; set; } = null;

        public override int ExecuteCommand(string commandId, params string[] parameters)

        {
            try
            {
                switch (commandId)
                {
                    case ConstantParameters.PublishCommand:
                        // Publish does nothing when there is no document or no models.
                        // GetModelsToPublish relies on at least one model being present.
                        if (Autodesk.Navisworks.Api.Application.ActiveDocument == null || Autodesk.Navisworks.Api.Application.ActiveDocument.Models == null || Autodesk.Navisworks.Api.Application.ActiveDocument.Models.Count <= 0)
                            break;

                        Logger.Log(LogLevel.Trace, AddInHostInfo.CurrentHostInfo.ToString());
                        Logger.Info(Autodesk.Navisworks.Api.Application.Version.RuntimeProductName);
                        Logger.Info("Loading Assemble Plug-In");
                        PublishCurrentModel();

                        break;

                    case ConstantParameters.HelpCommand:
                        var sInfo = new ProcessStartInfo("https://help.autodesk.com/view/ASSEMBLEPRODUCTS/ENU/?guid=Add_NW_Publisher");
                        Process.Start(sInfo);
                        break;

                    case ConstantParameters.AboutCommand:
                        {
                            var cmd = new AboutCommand();
                            cmd.Execute(null);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            // This runs after every command, including ones that threw, so the duplicate-name
            // check in GetSourceFile starts empty on each publish.
            Filenames.Clear();
            return 0;
        }

        private static void PublishCurrentModel()
        {
            // Need to cast this IEnumerable into a List for NW open file dialog to work
            IEnumerable<ModelItem> rootItems;
            try
            {
                // ToList forces the traversal right away, so a cancel thrown during the walk is
                // caught here rather than later in GetDocuments.
                rootItems = GetModelsToPublish().ToList();
            }
            catch (OperationCanceledException ex)
            {
                // user selects cancel on open file dialog
                return;
            }

            // The client is created once and reused on later publishes for the life of the
            // process.
            if (PublishingClient == null)
            {
                var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                var v = fvi.FileVersion;
                PublishingClient = new AssemblePublishingClient(AddInHostInfo.CurrentHostInfo, v);
            }

            // GetDocuments is lazy, and GetSourceFile adds to Filenames. The list is built only
            // once so duplicate-name numbering runs a single time.
            var documents = GetDocuments(rootItems).ToList();

            // Notify the user if the file in NW is empty
            if (!documents.Any())
            {
                Logger.Trace("Current document appears to be empty. Notifying user and exiting.");
                MessageBox.Show("The current file appears to not contain any items and cannot be published to Assemble.", "Assemble", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            //---------------------------------------------
            // If any file has been given an offset, set all to give the same offset
            // Leave the calc of the offset uit the bridges as we use the publisher to upload files from other sources application

            bool allowForceOffset = false;
            // If any one file forces an offset, all files are set to force it, so every uploaded
            // file shares the same placement.
            foreach (var document in documents)
            {
                if (document.SourceFile.forceOffset)
                {
                    allowForceOffset = true;
                    break;
                }
            }
            if (allowForceOffset)
            {
                foreach (var document in documents)
                {
                    document.SourceFile.forceOffset = true;
                }
            }


            // Everything after this is in a try catch block, except the constructor of the PublisherBootstrapper.
            // The constructor doesn't throw an exception. It just fails to initialize logging.
            try
            {
                new PublisherBootstrapper();

                var viewModel = new PublishWizardViewModel(new PublishModel("Navisworks Publisher", documents, PublishingClient));

                Logger.Info("Launch Publisher");
                new PublishWizard().LaunchPublisher(viewModel);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public static double _offsetX = double.NaN;
        public static double _offsetY = double.NaN;
        public static double _offsetZ = double.NaN;
        private static List<string> Filenames = new List<string>();
        private static Autodesk.Navisworks.Api.Units _modelUnits = Autodesk.Navisworks.Api.Units.Feet;

        public static void GetModelOffsets(ModelItem root)
        {
            // The offsets start at NaN and are reset to zero here. If no triangle geometry is
            // found, or the first match has no bounding box, every source file gets a zero offset.
            _offsetX = 0.0d;
            _offsetY = 0.0d;
            _offsetZ = 0.0d;

            // for each geometry in a model
            var all = root.Descendants;
            // Only triangle geometry is looked at, and only the first such item counts: its
            // bounding box minimum becomes the offset for every file. For example, a box min of
            // (120.5, -40.0, 3.2) gives offsets 120.5, -40.0 and 3.2.
            var pointGeometries = all.Where(x => x.HasGeometry && x.Geometry.PrimitiveTypes == PrimitiveTypes.Triangles);
            foreach (ModelItem pointGeometry in pointGeometries)
            {
                // the firstone with a bounding box is as good as the all
                if (pointGeometry.Geometry.BoundingBox == null) break;
                _offsetX = pointGeometry.Geometry.BoundingBox.Min.X;
                _offsetY = pointGeometry.Geometry.BoundingBox.Min.Y;
                _offsetZ = pointGeometry.Geometry.BoundingBox.Min.Z;
                break;
            }

            if (root.Model != null)
            {
                // The units stay as whatever the last call set, starting from Feet. A root with no
                // Model keeps the previous value.
                _modelUnits = root.Model.Units;
            }

        }

        private static IEnumerable<NavisworksDocument> GetDocuments(IEnumerable<ModelItem> rootItems)
        {
            foreach (var modelItem in rootItems)
            {
                var sourceFile = GetSourceFile(modelItem);
                
                if (sourceFile != null)
                {
                    yield return new NavisworksDocument(sourceFile);
                }
            }
        }

        public static string GetFileExtension(string sourceFileName, string fileName = "")
        {
            string extension = Path.GetExtension(sourceFileName)?.ToLower();

            // A Navisworks container extension, or none at all, tells nothing about the design
            // format. In that case the model's FileName extension is used instead, when one is
            // given. For example, "a.nwc" with FileName "a.rvt" gives ".rvt".
            if (extension == "" || extension == ".nwd" || extension == ".nwc" || extension == ".nwf")
            {
                if (fileName != string.Empty)
                {
                    extension = Path.GetExtension(fileName).ToLower();
                }
            }
            return extension;
        }

        private static ISourceFile GetSourceFile(ModelItem root)
        {
            string fileName = string.Empty;
            string extension = string.Empty;
            ISourceFile isf = null;

            if (root.Model != null)
            {
                fileName = Path.GetFileName(root.Model.SourceFileName);
                extension = GetFileExtension(fileName, root.Model.FileName);
                

                // check is the file is a Navisworks NWF container and get the actual file
                if (Path.GetExtension(fileName).ToLower().Equals(".nwf"))
                {
                    // note: File is for a source file, Link is for other NWs in the composition
                    // as we are interested in source files, we are always accessing the File class
                    fileName = Path.GetFileName(root.Model.FileName);
                }
            }

            // check if the model item is a Revit Live link
            else if(root.ClassName.Equals("lcrevitlink", StringComparison.InvariantCultureIgnoreCase))
            {
                // Live Link model item display name is the model display name follwed 
                // by the central server path, revit server location, 
                // revit model url (that contains the revit file name)
                // we will split the url and replace the part before "/" with empty string AKA the file name
                var splittedName = root.DisplayName.Split(':');
                // Only the text before the first ':' is used as the file name. If it is blank,
                // both fileName and extension stay empty and no source file is built.
                if (!string.IsNullOrWhiteSpace(splittedName[0]))
                {
                    fileName = splittedName[0];
                    extension = ".rvt";
                }
            }
            else
            {
                //skip, we can't get the name, sourcefile will be null
            }


            // check if the file name is not empty
            if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(extension))
            {
                return isf;
            }
            // get the display name over the file name for the docuemnt name
            // the display name for Revit sources (RVT, IFC) usually includes the extension but this 
            // is not always true. For example, the new RVEC creates the attachment with the extension
            var envDisplayNameKey = "AssembleNavisUseRootDisplayName";
            var useDisplayName = Environment.GetEnvironmentVariable(envDisplayNameKey);
            // This is only honoured for items that have a Model. Revit Live links keep the name
            // taken from their display name.
            if (root.Model != null && useDisplayName != null && useDisplayName.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                fileName = Path.GetFileName(root.DisplayName);
            }

            // Prevent Duplicate File Names from remaining in the Publish
            int loop = 1;
            String sFileName = fileName;


            // Duplicate names get a numeric suffix before the extension, taken from the original
            // name, and the first free one wins. For example, with "Tower.rvt" and "Tower_1.rvt"
            // already taken, the result is "Tower_2.rvt". Filenames lives for the whole command
            // and is only cleared at the end of ExecuteCommand, so every file in one publish gets
            // a distinct name.
            while (Filenames.Contains(sFileName))
            {
                // sFile deemed duplicate so 
                var dFileName = Path.GetFileNameWithoutExtension(fileName);
                sFileName = string.Format("{0}_{1}{2}", dFileName, loop.ToString(), extension);
                loop++;
            }
            Filenames.Add(sFileName);

            // need to know if its SVF check by check because of the duplicate extension for 
            // certain sources, Revit SVF files, for example, are RVT.SVF. I know, it's stupid.
            var svfFileSuffix = ".svf";
            // StartsWith also catches extensions that begin with ".svf".
            if (extension.Equals(svfFileSuffix) || extension.StartsWith(svfFileSuffix))
            {
                // we don't want to use the file name because
                // if the SVF is part of an attached source file, it will hold the file name can we open the file and
                // process the attachment, we won't have an actual timestamp
                // instead, we will use the dispplayname to get the last modified
                fileName = root.DisplayName;
                // Source extensions inside the display name are replaced with hyphenated forms,
                // for example "Tower.rvt" becomes "Tower-rvt". The SVF source file then works from
                // this name rather than an actual file name.
                fileName = fileName.Replace(".rvt", "-rvt");
                fileName = fileName.Replace(".dwg", "-dwg");
                fileName = fileName.Replace(".ifc", "-ifc");
                fileName = fileName.Replace(".nwc", "-nwc");
                
                isf = new SvfSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
     
                // try to see if the display name contains the source file type extensions
                if (isf.isRevit || isf.isRevitIFCv1 || isf.isRevitIFCv2 || isf.isRevitIFCv3 || isf.isDwg || isf.isAveva)
                {
                    Logger.Info("Found a SVF source file");
                    return isf;
                }
                
              
                //default will be file last modfied because the SVF might not have an extension or an extension we 
                //don't care about
                Logger.Info("Found other source file");
                return new GenericSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
            }

        // if this point is reached, we can use the file name extension as we will always want to use the last modefided of 
        // the source and not an artifacts or attachment
            switch (extension)
            {
                case ".rvt":
                    Logger.Info("Found a Revit source file");
                    return new RevitSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);

                case ".nwc":
                case ".nwd":
                case ".nwf":
                    // sometime the model item has .svf extension. This is part of the attached root or children
                    isf = new GenericSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ, extension);
                    if (isf.isRhino)
                    {
                        Logger.Info("Found Rhino source file");
                        isf = new RhinoSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
                    }
                    else if (isf.isRevit)
                    {
                        Logger.Info("Found Revit source file");
                        isf = new RevitSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
                    }
                    else if (isf.isDwg)
                    {
                        Logger.Info("Found DWG source file");
                        isf = new AutoCadSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
                    }
                    return isf;

                case ".dwg":
                    Logger.Info("Found an AutoCAD (dwg) source file");
                    return new AutoCadSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);

                case ".ifc":
                    Logger.Info("Found an IFC source file");
                    isf = new IfcSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
                    // An IFC exported from Revit is sent as a Revit source marked with isIFC. The
                    // other IFC files stay as IFC source files.
                    if (isf.isRevit)
                    {
                        // from why it makse sense in bridges, creating a new flag revitIFC is a flag but can't be added to a service bridge
                        // add to bridge
                        isf = new RevitSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ)
                        {
                            isIFC = true // so we can then reset it to the right app (previously was ifc filed being sent to Revit Server, now it will go to Revit IFC)
                        };
                    }

                    return isf;

                case ".dgn":
                case ".prp":
                    Logger.Info("Found a MicroStation source file");
                    return new MicroStationSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);

                case ".vue":
                    Logger.Info("Found a SmartPlant 3D (vue) source file");
                    return new SmartPlantSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);

                case ".rvm":
                    Logger.Info("Found a PDMS (rvm) source file");
                    return new PDMSSourceFile2(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ) ;

                case ".3dm":
                    Logger.Info("Found Rhino source file");
                    isf = new RhinoSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
                    return isf;

                default:
                    Logger.Info("Found other source file");
                    isf = new GenericSourceFile(root, _modelUnits, fileName, sFileName, _offsetX, _offsetY, _offsetZ);
                   
                    return isf;
            }
        }

        private static IEnumerable<ModelItem> GetModelsToPublish()
        {
            return GetModelsToPublish(Autodesk.Navisworks.Api.Application.Documents.First());
        }

        /// <summary>
        /// Gets the model items to publish.
        /// </summary>
        /// <param name="document">Navisworks document from which to extract the source files.</param>
        /// <returns>Source files in the Navisworks document.</returns>
        private static IEnumerable<ModelItem> GetModelsToPublish(Autodesk.Navisworks.Api.Document document)
        {
            // Get the offsets for this document
            GetModelOffsets(document.Models.First().RootItem);

            IList<ModelItem> modelItems = new List<ModelItem>();
            Autodesk.Navisworks.Api.Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            Logger.Info("Get source file list");
            foreach (var model in doc.Models)
            {
                modelItems.AddRange(GetDocumentFiles(model.RootItem));
            }
            return modelItems;
        }

        private static List<ModelItem> GetDocumentFiles(ModelItem modelItem)
        {
            List<ModelItem> items = new List<ModelItem>();
            // A hidden item yields nothing, and hidden children are skipped. Only visible files
            // are ever published.
            if (modelItem.IsHidden) return items;     

            foreach (ModelItem model in modelItem.Children.Where(c => !c.IsHidden)) 
            {
                string ds = model.ClassDisplayName;

                if (ds.Equals("file", StringComparison.InvariantCultureIgnoreCase) || ds.Equals("link", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Only the first child is checked. A file whose first child is itself a file
                    // or link is treated as a container and searched recursively, otherwise the
                    // file itself is taken.
                    string cs = model.Children.FirstOrDefault()?.ClassDisplayName;
                    if (!string.IsNullOrWhiteSpace(cs))
                    {
                        if (cs.Equals("file", StringComparison.InvariantCultureIgnoreCase) || cs.Equals("link", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var subItems = GetDocumentFiles(model);
                            items.AddRange(subItems);
                            continue;
                        }
                        // we won't need to go any deeper
                    }

                    items.Add(model);
                }
            }

            // if the input "modelItem" has no file or link, we should be using the "modelItem" as the document file to be uploaded
            if (items.Count == 0 && modelItem.ClassDisplayName.CompareTo("File") == 0 && !modelItem.IsHidden) items.Add(modelItem);
            return items;
        }

        /// <summary>
        /// Called by Navisworks when the plugin loads to determine the enabled state of the ribbon commands defined above.
        /// More sophisticated implementations of the CommandAvailable method could return commands that are only possible
        /// based on the state of the application or the properties of the item(s) selected in the scene.
        /// </summary>
        /// <param name="commandId"></param>
        /// <returns></returns>
        public override CommandState CanExecuteCommand(string commandId)
        {
            var commandState = new CommandState();

            if (commandId == ConstantParameters.PublishCommand)
            {
                // Publish is enabled only when a document is open. The other commands are always
                // visible and enabled.
                commandState.IsEnabled = Autodesk.Navisworks.Api.Application.ActiveDocument != null;
            }
            else
            {
                commandState.IsVisible = true;
                commandState.IsEnabled = true;
                commandState.IsChecked = false;
            }
            return commandState;
        }

        /// <summary>
        /// This override shows help for Ribbon commands when the handle-F1-key tool option is set to true.
        /// </summary>
        /// <param name="commandId"></param>
        /// <returns></returns>
        public override bool TryShowCommandHelp(string commandId)
        {
            System.Windows.Forms.MessageBox.Show("Showing Help for command with the Id " + commandId);
            return true;
        }

        public override bool CanExecuteRibbonTab(string ribbonTabId)
        {
            return true;
        }

        /// <summary>
        /// Utility function used to extract models from the Navisworks scene and serialise them to Json files.
        /// This can be used to collect a set of models that has been published to Assemble and then can be subsequently
        /// loaded in tests for development without needing to republish.
        /// </summary>
        /// <param name="filePath"></param>
        private static void GenerateTestSet(string filePath)
        {
            try
            {
                var files = Directory.GetFiles(filePath, "*.nwf");

                foreach (var orgDocumentType in files)
                {
                    // Check to make sure that the file to export to json file is able to read (Zero length file will fail)
                    if (Autodesk.Navisworks.Api.Application.ActiveDocument.TryOpenFile(orgDocumentType))
                    {
                        var document = Autodesk.Navisworks.Api.Application.ActiveDocument;
                        var extension = Path.GetExtension(orgDocumentType);
                        // Replace swaps every occurrence of the extension text, not just the one
                        // at the end of the path.
                        var jsonPath = orgDocumentType.Replace(extension, ".json");
                        var list = GetModelsToPublish(document).ToList();

                        foreach (var model in list)
                        {
                            NavisworksToJson.ToJson(model.Model, jsonPath);
                        }
                    }
                }
            } catch (Exception ex)
            {
                var message = ex.Message;
            }
        }
    }
}
