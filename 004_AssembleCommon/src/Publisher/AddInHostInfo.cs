/*
 * Holds process-wide details of the host application an add-in runs in: product, flavor and
 * version. A static constructor seeds CurrentHostInfo with "NA" values. Initialize then replaces
 * it with a new instance whose properties can't be changed from outside, so readers see the "NA"
 * values until Initialize runs.
 */
using System;

namespace Assemble.Common.Publisher
{
    public class AddInHostInfo
    {
        #region Inner Types

        public enum ProductNames
        {
            NA,
            Revit,
            AutoCAD,
            Navisworks
        }

        #endregion

        #region Static Methods and Variables

        /// <summary>
        /// Only the static constructor and Initialize assign this; each Initialize call swaps in a
        /// new object rather than changing the old one.
        /// </summary>
        public static AddInHostInfo CurrentHostInfo { get; private set; }

        public static void Initialize(ProductNames productName, string productFlavor, string productVersion)
        {
            CurrentHostInfo = new AddInHostInfo(productName, productFlavor, productVersion);
        }

        static AddInHostInfo()
        {
            CurrentHostInfo = new AddInHostInfo(ProductNames.NA, "NA", "NA");
        }

        #endregion

        #region Properties

        public ProductNames Name { get; private set; }
        public string Flavor { get; private set; }
        public string Version { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Being protected, outside code gets instances only through Initialize or a subclass.
        /// </summary>
        protected AddInHostInfo(ProductNames name, string flavor, string version)
        {
            Name = name;
            Flavor = flavor;
            Version = version;
        }

        #endregion

        #region Methods

        /// <summary>
        /// For the default instance this gives "NA : NA : NA".
        /// </summary>
        public override string ToString()
        {
            return Name.ToString() + " : " + Flavor + " : " + Version;
        }
        #endregion
    }
}
