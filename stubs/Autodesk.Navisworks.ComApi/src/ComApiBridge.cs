// A stand-in for Autodesk.Navisworks.ComApi's ComApiBridge, written from the callers in 024/021.
// The host keeps the COM path of each model item in Paths.
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static readonly Dictionary<ModelItem, InwOaPath> Paths = new Dictionary<ModelItem, InwOaPath>();

        public static InwOaPath ToInwOaPath(ModelItem item) => Paths[item];
    }
}
