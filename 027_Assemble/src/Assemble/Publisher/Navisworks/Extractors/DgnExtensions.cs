namespace Assemble.Publisher.Navisworks.Extractors
{
    using Autodesk.Navisworks.Api;
    using ModelItem = Autodesk.Navisworks.Api.ModelItem;

    public static class DgnExtensions
    {
        /// <summary>
        /// Returns the Layer name of a DGN model item
        /// </summary>
        /// <param name="modelItem"></param>
        /// <returns></returns>
        public static string LayerName(this ModelItem modelItem)
        {
            // Walks from the item up through its ancestors and returns the first whose class name
            // contains "DgnLevel", or null when none does.
            for (ModelItem item = modelItem; item != default(ModelItem); item = item.Parent)
            {
                if (item.ClassName.Contains("DgnLevel"))
                    return item.DisplayName;
            }

            return null;
        }
    }
}
