/*
 * Holds the per-file state that the Navisworks extractors share: a source document id, the root
 * node's transforms, a factor that converts model units to feet, a property factory, a geometry
 * extractor and a list of name fragments used to skip items. The constructor computes all of these
 * once from the root model item, its units and the given offsets. Derived classes supply the
 * categories through GetCategories.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Media.Media3D;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common;
using Assemble.Publisher.Navisworks.Properties;
using Autodesk.Navisworks.Api;
using NLog;
using NavisworksApi = Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal abstract class BaseSourceFile : ISourceFile
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public abstract IEnumerable<Dto.Contracts.Interfaces.ICategory> GetCategories();

        /// <summary>
        /// Each source file instance has its own id generator and its own null type manager.
        /// </summary>
        protected readonly IdGenerator ObjectIdGenerator = new IdGenerator();

        public Dictionary<string, int> numInstances { get; set; } = new Dictionary<string, int>();
        
        public Dictionary<string, List<ModelItem>> categoryModelItems { get; set; } = new Dictionary<string, List<ModelItem>>();

        protected readonly NullTypesManager NullTypesManager = new NullTypesManager();

        protected BaseSourceFile(ModelItem rootNode, Units units, string filename, string name,double offsetX, double offsetY, double offsetZ, Datasource datasource)
        {
            Datasource = datasource;
            RootNode = rootNode;
            FileName = filename;
            Name = name;
            Units = units;
            OffsetX = offsetX;
            OffsetY = offsetY;
            OffsetZ = offsetZ;
            isRevit = false;
            isDwg = false;
            isAveva  = false;
            isIFC = false;
            isRevitIFCv1 = false;
            isRevitIFCv2 = false;
            isRevitIFCv3 = false;
            isRhino = false;
            isPDS = false;
            forceOffset = false;

            //HashedIds get ID from hashed name
            string fileNameOnly = Path.GetFileName(name);
              var generateObjectId = true;
            // If the environment variable AssembleNavisSourceDocZero is set to true, in any letter
            // case, hashing is skipped and SourceDocumentId is 0.
            var zeroText = System.Environment.GetEnvironmentVariable("AssembleNavisSourceDocZero");
            if (zeroText != null && zeroText.Equals("true",StringComparison.InvariantCultureIgnoreCase))
            {
                generateObjectId = false;
            }
            if (generateObjectId)
                SourceDocumentId = HashedId.GetHash(fileNameOnly);
            else
                SourceDocumentId = 0;

            // IgnoreStrings is null when the resource is missing or cannot be read.
            IgnoreStrings = GetIgnoreStrings();
            Logger.Info($"Source File: Name={name} SourceDocId={SourceDocumentId} Datasource={datasource}");
            PropertyFactory = new NavisworksPropertyFactory { Units = units };
            // DrawingTransform holds only the root node's own transform. ModelTransform also has
            // each non-null ancestor transform appended, in the order Ancestors yields them.
            // Matrix3D is a struct, so iMatrix is a copy that has to be written back afterwards.
            DrawingTransform = rootNode.Transform.ToMatrix3D();
            ModelTransform = rootNode.Transform.ToMatrix3D();
            var iMatrix = ModelTransform;
            foreach (ModelItem ancestor in rootNode.Ancestors)
            {
                if(ancestor.Transform != null)
                    iMatrix.Append(ancestor.Transform.ToMatrix3D());
            }
            ModelTransform = iMatrix;
            // Scale converts model units to feet, and any unit not listed keeps 1. For example, a
            // 2.5 m length times 3.28084 gives about 8.2 ft.
            Scale = 1; //Feet
            if (units == Units.Inches) 
                Scale = 0.08333;
            if (units == Units.Meters)
                Scale = 3.28084;
            if (units == Units.Centimeters)
                Scale = 0.0328084;
            if (units == Units.Millimeters)
                Scale = 0.00328084;

                // The geometry extractor is given DrawingTransform, not ModelTransform.
                GeometryExtractor = new NavisworksGeometryExtractor { DrawingTransform = DrawingTransform };
        }

        /// <summary>
        /// Reads the ignoreStrings resource for the current culture and splits it on commas without
        /// trimming. Returns null when the resource is absent or when any exception is thrown,
        /// because the empty catch falls through to the final return.
        /// </summary>
        private string[] GetIgnoreStrings()
        {
            try
            {
                //get the ignore string
                ResourceManager rm = new ResourceManager(typeof(Assemble.Publisher.Navisworks.Properties.stringValues));
                string stringVal = rm.GetString("ignoreStrings", CultureInfo.CurrentCulture);

                if (stringVal != null)
                {
                    //split the values
                    string[] stringVals = stringVal.Split(',');
                    return stringVals;
                }
            }
            catch (Exception)
            {

            }
            return null;
            
        }

        /// <summary>
        /// Lowercases name with the current culture and returns true at the first ignore string it
        /// contains. Entries are compared exactly as split, so an entry only matches if it is
        /// written in lower case with no surrounding spaces.
        /// </summary>
        public bool SkipByIgnoreString(string name)
        {
            var namelower = name.ToLower(CultureInfo.CurrentCulture);
            bool result = false;
            foreach(var ignorestring in IgnoreStrings)
            {
                if (namelower.Contains(ignorestring))
                {
                    result = true;
                    break;
                }
            }
                
            return result;
        }

        /// <summary>
        /// All of these flags start false in the constructor.
        /// </summary>
        public bool forceOffset { get; set; }

        public bool isAveva { get; set; }
        public bool isDwg { get; set; }
        public bool isRevit { get; set; }
        public bool isRhino { get; set; }
        public bool isIFC { get; set; }
        public bool isRevitIFCv1 { get; set; }
        public bool isRevitIFCv2 { get; set; }
        public bool isRevitIFCv3 { get; set; }
        public bool isPDS { get; set; }

        public string FileName { get; }
        public string Name { get; }

        public Datasource Datasource { get; set; }
        public long SourceDocumentId { get; }

        public ModelItem RootNode { get; }
        public Matrix3D DrawingTransform { get; }
        public Matrix3D ModelTransform { get; set; }
        public double Scale { get; set; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public double OffsetZ { get; }
        public Units Units { get; }
        public IGeometryExtractor GeometryExtractor { get; set; }

        public NavisworksPropertyFactory PropertyFactory { get; set; }

        public string[] IgnoreStrings { get; set; }
    }
}
