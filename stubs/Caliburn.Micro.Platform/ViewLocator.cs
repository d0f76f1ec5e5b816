// A stand-in for Caliburn.Micro's WPF platform assembly (Caliburn.Micro.Platform), written from the callers: finds the view of a view-model by name
// ("X.ViewModels.YViewModel`1" -> "X.Views.YView").
using System;
using System.Linq;
using System.Windows;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        public static Func<Type, DependencyObject, object, Type> LocateTypeForModelType = (modelType, displayLocation, context) =>
        {
            var name = modelType.IsGenericType ? modelType.FullName.Substring(0, modelType.FullName.IndexOf('`')) : modelType.FullName;
            if (name == null || !name.EndsWith("Model")) { return null; }
            name = name.Substring(0, name.Length - "Model".Length).Replace(".ViewModels.", ".Views.");
            return AssemblySource.Instance.Concat(new[] { modelType.Assembly }).Distinct()
                .Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
        };

        /// <summary>
        /// Unlike Caliburn.Micro, this stub never reuses a view already cached by an IViewAware
        /// model; it creates a new view on each call.
        /// </summary>
        public static Func<object, DependencyObject, object, UIElement> LocateForModel = (model, displayLocation, context) =>
        {
            var viewType = LocateTypeForModelType(model.GetType(), displayLocation, context);
            return viewType == null
                ? new System.Windows.Controls.TextBlock { Text = "Cannot find view for " + model.GetType() }
                : (UIElement)Activator.CreateInstance(viewType);
        };
    }
}
