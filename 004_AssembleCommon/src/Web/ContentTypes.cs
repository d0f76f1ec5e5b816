/*
 * Maps image MIME content types to file extensions, to a list of accepted types, and to
 * System.Drawing image formats. Both lookups compare against the lowercased input and throw
 * ArgumentOutOfRangeException for any type they don't list.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Common.Web
{
    public static class ContentTypes
    {
        public static string GetImageFileExtension(string contentType)
        {
            // Lowercasing with the invariant culture makes the match case-insensitive, so
            // "Image/JPEG" returns "jpg"; a null contentType fails here before any case is tried.
            switch(contentType.ToLowerInvariant())
            {
                case "image/gif":
                    return "gif";
                case "image/jpeg":
                    return "jpg";
                case "image/png":
                    return "png";
                case "image/tiff":
                    return "tif";
                case "image/svg+xml":
                    return "svg";
                case "image/vnd.djvu":
                    return "djv";
                default:
                    throw new ArgumentOutOfRangeException("Unknown or unsupported image file content type: " + contentType);
            }
        }

        /// <summary>
        /// A new array is built on each call, so callers never share one instance; svg and djvu are
        /// absent here though GetImageFileExtension maps them.
        /// </summary>
        public static IEnumerable<string> GetAllowedImageMediaTypes()
        {
            return new[]
            {
                "image/gif",
                "image/jpeg",
                "image/tiff",
                "image/png"
            };
        }

        public static System.Drawing.Imaging.ImageFormat GetImageFormat(string contentType)
        {
            // Handles exactly the four types from GetAllowedImageMediaTypes, so every allowed type
            // gets a format.
            switch (contentType.ToLowerInvariant())
            {
                case "image/gif":
                    return System.Drawing.Imaging.ImageFormat.Gif;
                case "image/jpeg":
                    return System.Drawing.Imaging.ImageFormat.Jpeg;
                case "image/tiff":
                    return System.Drawing.Imaging.ImageFormat.Tiff;
                case "image/png":
                    return System.Drawing.Imaging.ImageFormat.Png;
                default:
                    throw new ArgumentOutOfRangeException("Unknown or unsupported image file content type: " + contentType);
            }
        }
    }
}
