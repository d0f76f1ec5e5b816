// A stand-in for Caliburn.Micro's WPF platform assembly (Caliburn.Micro.Platform), written from the callers: the assemblies searched for views.
using System.Reflection;

namespace Caliburn.Micro
{
    public static class AssemblySource
    {
        public static readonly IObservableCollection<Assembly> Instance = new BindableCollection<Assembly>();
    }
}
