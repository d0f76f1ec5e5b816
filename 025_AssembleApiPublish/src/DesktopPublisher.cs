namespace Assemble.Api.Publish
{
    /// <summary>
    /// This enumeration is for setting the source application for the current model.
    /// </summary>
    public enum DesktopPublisher
    {
        /// <summary>
        /// Numbering starts at 1, so the default zero value matches no named publisher.
        /// </summary>
        Revit = 1,
        AutoCad,
        Navisworks,
        Rhino7,
    }
}
