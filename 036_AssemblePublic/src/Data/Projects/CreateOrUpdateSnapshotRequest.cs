namespace Assemble.Public.Data.Projects
{
    /// <summary>
    /// All fields arrive as strings; the viewpoint and selection payloads are stored in serialized
    /// form, not parsed here.
    /// </summary>
    public class CreateOrUpdateSnapshotRequest
    {
        public CreateOrUpdateSnapshotRequest() { }

        /// <summary>
        /// Gets or sets the id of the FederatedView which owns the snapshot
        /// </summary>
        public int ViewId { get; set; }

        /// <summary>
        /// Gets or sets the serialized list of selected models in the viewer
        /// </summary>
        public string Selections { get; set; }

        /// <summary>
        /// Gets or sets the serialized camera state
        /// </summary>
        public string SerializedViewpoint { get; set; }

        /// <summary>
        /// Gets or sets the thumbnail image of the viewer at the time of the snapshot
        /// </summary>
        public string ImageData { get; set; }
    }
}
