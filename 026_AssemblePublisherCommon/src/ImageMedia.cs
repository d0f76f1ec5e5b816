using NLog;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Assemble.Publisher.Common
{
    public static class ImageMedia
    {
        private static Logger Logger;

        /// <summary>
        /// Runs once, before the first member of ImageMedia is used, so the pack and application
        /// URI schemes are registered before any resource URI is built.
        /// </summary>
        static ImageMedia()
        {
            Logger = LogManager.GetCurrentClassLogger();
            // They may have already been resolved by Windows.PresentationFramework in .NET 4.5+
            if ((!UriParser.IsKnownScheme("pack")) || (!UriParser.IsKnownScheme("application")))
            {
                // The UriParser.Scheme accessors are static, but must be used with an instance.
                // Calling the Application constructor forces them to be initialized. The 
                // constructor has a couple of run-once type side effects, but this should be 
                // safe to call from a library in an STA thread even if Application already exists.
                if (Application.Current == null)
                {
                    // The instance is created only for its side effect of registering the schemes.
                    // It is not used afterwards.
                    var dummyForSchemes = new Application();
                }
            }
        }

        /// <summary>
        /// Load bitmap image from an embedded resource.
        /// Returns <code>null</code> and logs an error if the resource image cannot be loaded.
        /// </summary>
        /// <param name="assembly">
        /// Assembly that contains project (compiled) resources. If <code>null</code> is specified,
        /// then resources are retrieved from the calling assembly.
        /// </param>
        /// <param name="pathInApplication">
        /// Resource location path in assembly.
        /// A leading '/' character is removed.
        /// </param>
        public static ImageSource LoadBitmapFromResource(string pathInApplication, Assembly assembly = null)
        {
            try
            {
                // GetCallingAssembly resolves to the method that called this one, not to this
                // class's assembly.
                if (assembly == null)
                    assembly = Assembly.GetCallingAssembly();

                // An empty or null path throws here and is caught below, so the method returns
                // null.
                if (pathInApplication[0] == '/')
                    pathInApplication = pathInApplication.Substring(1);

                return new BitmapImage(new Uri(@"pack://application:,,,/" + assembly.GetName().Name
                            + @";component/" + pathInApplication, UriKind.Absolute));
            }
            catch (Exception) // resource image does not exist
            {
                Logger.Error("Failure in LoadBitmapFromResource(): [pathInApplication='{0}'; assembly='{1}']", pathInApplication ?? "NULL", assembly);
                // Returning null lets binding converters show no image instead of failing.
                return null; // avoid throwing exception in Converter
            }
        }

        #region Public Properties

        /// <summary>
        /// Each property get loads a new BitmapImage. Nothing is cached between calls.
        /// </summary>
        public static ImageSource AssembleLogo16
        {
            get { return LoadBitmapFromResource("Resources/AssembleLogo_16.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource AssembleLogo32
        {
            get { return LoadBitmapFromResource("Resources/AssembleLogo_32.png", typeof(ImageMedia).Assembly); }
        }
        public static ImageSource AssemblePublishIcon16
        {
            get { return LoadBitmapFromResource("Resources/ModelPublish_16.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource AssembleUpdateModelIcon16
        {
            get { return LoadBitmapFromResource("Resources/ModelUpdate_16.png", typeof(ImageMedia).Assembly); }
        }


        public static ImageSource AssemblePublishIcon32
        {
            get { return LoadBitmapFromResource("Resources/ModelPublish_32.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource AssembleUpdateModelIcon32
        {
            get { return LoadBitmapFromResource("Resources/ModelUpdate_32.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource Help16
        {
            get { return LoadBitmapFromResource("Resources/help.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource Info16
        {
            get { return LoadBitmapFromResource("Resources/Info_16.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource DefaultProject
        {
            get { return LoadBitmapFromResource("Resources/DefaultProject_175x90.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource Negative256
        {
            get { return LoadBitmapFromResource("Resources/Negative_256.png", typeof(ImageMedia).Assembly); }
        }

        public static ImageSource ErrorDash128
        {
            get { return LoadBitmapFromResource("Resources/Error_Dash_128.png", typeof(ImageMedia).Assembly); }
        }

        #endregion
    }
}
