// A stand-in for the Navisworks plug-in API (Autodesk.Navisworks.Api.Plugins), written from the callers in 024.
// The host finds the plug-in by these attributes, calls OnLoaded once, then CanExecuteCommand/ExecuteCommand per ribbon button.
using System;

namespace Autodesk.Navisworks.Api.Plugins
{
    public abstract class Plugin
    {
        protected virtual void OnLoaded()
        {
        }
    }

    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string commandId, params string[] parameters);
        public virtual CommandState CanExecuteCommand(string commandId) => new CommandState();
        public virtual bool TryShowCommandHelp(string commandId) => false;
        public virtual bool CanExecuteRibbonTab(string ribbonTabId) => true;
    }

    public class CommandState
    {
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsChecked { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId)
        {
            Name = name;
            DeveloperId = developerId;
        }

        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StringsAttribute : Attribute
    {
        public StringsAttribute(string fileName) => FileName = fileName;
        public string FileName { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string fileName) => FileName = fileName;
        public string FileName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) => Id = id;
        public string Id { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) => Id = id;
        public string Id { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public string ExtendedToolTip { get; set; }
    }
}
