/*
 * Yes/no test on a single ModelItem, used as the optional filter in GeometryExtractor.GetGeometry.
 */
using Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public interface IModelItemFilter
    {
        bool Accept(ModelItem modelItem);
    }
}
