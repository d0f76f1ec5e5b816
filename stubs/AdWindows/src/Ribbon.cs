// A stand-in for the Autodesk ribbon controls (AdWindows, Autodesk.Windows), written from the callers in the AutoCAD plug-in:
// plain item trees; a button's click is its CommandHandler.Execute(button).
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public object ToolTip { get; set; }
        public RibbonItemSize Size { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
    }

    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }
        /// <summary>
        /// Nothing in this stub ever invokes CommandHandler, unlike the AutoCAD ribbon, which
        /// executes it when the button is clicked.
        /// </summary>
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonSeparator : RibbonItem { }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonSubPanelSource : RibbonPanelSource { }

    public class RibbonFlowPanel : RibbonItem
    {
        public RibbonSubPanelSource Source { get; set; }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
    }
}
