namespace FenleNo.Imaging
{
    /// <summary> A resize settings. </summary>
    public class ResizeSettings
    {
        /// <summary>   Constructor that reads the size from a "WIDTHxHEIGHT" settings string. </summary>
        ///
        /// <param name="settings"> The settings. </param>
        public ResizeSettings(string settings)
        {
            // The string must hold two integers split by a lowercase 'x', such as "800x600"; a
            // missing part makes the index throw, and a non-number makes int.Parse throw a
            // FormatException.
            var tempInfo = settings.Split('x');
            // KeepAspectRatio and Path are not set here, so a size read from a string has
            // KeepAspectRatio false and Path null.
            Width = int.Parse(tempInfo[0]);
            Height = int.Parse(tempInfo[1]);
        }
        /// <summary>   Constructor. </summary>
        ///
        /// <param name="width">            Width of the. </param>
        /// <param name="height">           The height. </param>
        /// <param name="keepAspectRatio">  true to keep aspect ratio. </param>
        public ResizeSettings(int width, int height, bool keepAspectRatio)
        {
            // The values are stored as given, with no check on range, so zero or negative sizes
            // are kept.
            Width = width;
            Height = height;
            KeepAspectRatio = keepAspectRatio;
            
        }

        /// <summary>   Gets or sets the full pathname of the file. </summary>
        ///
        /// <value> The full pathname of the file. </value>
        public string Path { get; set; }
        /// <summary>   Gets or sets a value indicating whether we keep aspect ratio. </summary>
        ///
        /// <value> True if keep aspect ratio, false if not. </value>
        public bool KeepAspectRatio { get; set; }
        /// <summary>   Gets or sets the width. </summary>
        ///
        /// <value> The width. </value>
        public int Width { get; set; }
        /// <summary>   Gets or sets the height. </summary>
        ///
        /// <value> The height. </value>
        public int Height { get; set; }
    }
}
