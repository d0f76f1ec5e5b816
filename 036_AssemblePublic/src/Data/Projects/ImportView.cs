/*
 * Describes the result of importing a view. It holds the source and target views, the model id
 * mappings applied and any warnings. The project and view identity are read from the target view.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Assemble.Public.Data.Projects
{
    [Serializable]
    [XmlRoot("ImportView")]
    public class ImportView : PublicObject
    {
        #region Additional Properties
        public FederatedView FromView { get; set; }
        public FederatedView ToView { get; set; }
        public IEnumerable<ImportViewModelMap> ModelMap { get; set; }
        public IEnumerable<string> Warnings { get; set; }
        #endregion

        /// <summary>
        /// These read-only members all dereference ToView, so reading any of them while ToView is
        /// null throws NullReferenceException.
        /// </summary>
        public int ProjectId { get => ToView.ProjectId; }
        public string ProjectName { get => ToView.ProjectName; }
        public int ViewId { get => ToView.Id; }
        public string ViewName { get => ToView.Name; }
    }

    public class ImportViewModelMap
    {
        /// <summary>
        /// This is the only constructor, so every map entry is built from a source id and a target
        /// id.
        /// </summary>
        public ImportViewModelMap(int sourceId, int toId)
        {
            this.SourceId = sourceId;
            this.ToId = toId;
        }

        public int SourceId { get; set; }
        public int ToId { get; set; }
    }
}
