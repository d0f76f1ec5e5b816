// A stand-in for RevitAPIUI (Autodesk.Revit.UI, Autodesk.Revit.UI.Events), written from the callers in the Revit add-in:
// the add-in and command entry points, the ribbon, dialogs and external events, held in memory.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIDocument
    {
        public UIDocument(Document document) => Document = document;
        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) => Application = application;
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Nothing in this stub raises this event or the one on UIControlledApplication; in Revit
        /// it fires before a dialog box is shown.
        /// </summary>
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) => Application = application;
        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        private readonly UIApplication _uiApplication;

        public UIControlledApplication(UIApplication uiApplication)
        {
            _uiApplication = uiApplication;
            ControlledApplication = uiApplication.Application;
        }

        public ControlledApplication ControlledApplication { get; }
        public Dictionary<string, List<RibbonPanel>> RibbonTabs { get; } = new Dictionary<string, List<RibbonPanel>>();
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        public void CreateRibbonTab(string tabName) => RibbonTabs.Add(tabName, new List<RibbonPanel>());

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            RibbonTabs[tabName].Add(panel);
            return panel;
        }

        private UIApplication getUIApplication() => _uiApplication;
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;
        public string Name { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) => Name = name;
        public string Name { get; }
        public List<RibbonItemData> Items { get; } = new List<RibbonItemData>();

        /// <summary>
        /// Returns nothing, unlike Revit, which returns the created RibbonItem; AddStackedItems
        /// likewise just appends both items to Items.
        /// </summary>
        public void AddItem(RibbonItemData item) => Items.Add(item);
        /// <summary>
        /// Empty body: no separator is recorded, whereas Revit adds one to the panel.
        /// </summary>
        public void AddSeparator()
        {
        }

        public void AddStackedItems(RibbonItemData item1, RibbonItemData item2)
        {
            Items.Add(item1);
            Items.Add(item2);
        }
    }

    public enum TaskDialogCommonButtons
    {
        Ok = 1
    }

    public enum TaskDialogResult
    {
        Close = 8
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            // No dialog is shown: the text goes to standard error and Close comes back at once,
            // where Revit waits for the user's choice.
            Console.Error.WriteLine(title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending
    }

    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;
        public bool IsPending { get; private set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            var result = IsPending ? ExternalEventRequest.Pending : ExternalEventRequest.Accepted;
            IsPending = true;
            return result;
        }

        /// <summary>Runs the raised handler, as the host does when it is idle.</summary>
        public void Run(UIApplication app)
        {
            IsPending = false;
            _handler.Execute(app);
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class DialogBoxShowingEventArgs : EventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId, bool cancellable)
        {
            DialogId = dialogId;
            Cancellable = cancellable;
        }

        public string DialogId { get; }
        public bool Cancellable { get; }
        public int Result { get; private set; }
        public bool OverrideResult(int resultCode)
        {
            Result = resultCode;
            return true;
        }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId, true) => Message = message;
        public string Message { get; }
    }
}
