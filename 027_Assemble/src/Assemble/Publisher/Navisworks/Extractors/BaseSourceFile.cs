/*
 * Builds the shared state for one Navisworks source file from its root model item, its units and
 * its drawing offsets, and categories read that state when they emit objects. The constructor
 * first fixes a source document id from the file name and loads a comma-separated ignore list from
 * resources. It then chains the root's transform with its ancestors' transforms into a model
 * transform and picks a scale factor that converts the model units to feet. Subclasses supply the
 * categories. The id generator and the null-type manager are created once per source file and are
 * open to subclasses as protected members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Media.Media3D;
using Assemble.Extensions;
using Assemble.Public.Data.Geometry;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Navisworks.Properties;
using Assemble.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;
using NLog;

namespace Assemble.Publisher.Navisworks.Extractors
{
	internal abstract class BaseSourceFile : ISourceFile
	{
		protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		protected readonly IdGenerator ObjectIdGenerator = new IdGenerator();
		protected readonly NullTypesManager NullTypesManager = new NullTypesManager();        

		protected BaseSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ, Datasource datasource)
		{
			this.Datasource = datasource;
			RootNode = rootNode;
			FileName = filename;
			Name = name;
			Units = units;
			OffsetX = offsetX;
			OffsetY = offsetY;
			OffsetZ = offsetZ;
			this.isRevit = false;
			this.isDwg = false;
			this.isIFC = false;
			this.isRevitIFCv2 = false;
			this.isRevitIFCv3 = false;
			this.isRhino = false;
			this.isPDS = false;
			forceOffset = false;

            // Only the last path segment is hashed, so the same file name in two different folders
            // gives the same id.
            string justName = Path.GetFileName(name);
            bool useZero = true;
            // The id is the hash unless this variable is set to "true" in any letter case, which
            // forces the id to 0. Despite its name, useZero being true means the hash is used.
            string zeroSet = Environment.GetEnvironmentVariable("AssembleNavisSourceDocZero");
            if (zeroSet != null && zeroSet.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                useZero = false;
            }
            if (useZero)
            {
                SourceDocumentId = HashedId.GetHash(justName);
            }
            else
            {
                SourceDocumentId = 0;
            }
			
			// The result is null when the resource is missing or when loading it throws, because
			// the exception is swallowed.
			this.IgnoreStrings = GetIgnoreStrings();                                    

			Logger.Info($"Source File: Name={name} SourceDocId={SourceDocumentId} Datasource={datasource}");

			//use the same settings in all cases
			PropertyFactory = new NavisworksPropertyFactory
			{
				Units = units
			};

			// DrawingTransform keeps only the root's own transform and is handed to the geometry
			// extractor below. ModelTransform goes on to collect the ancestors' transforms.
			DrawingTransform = rootNode.Transform.ToMatrix3D();
			ModelTransform = rootNode.Transform.ToMatrix3D();

			Units unit = units;
			Matrix3D m = ModelTransform;
			// Matrix3D is a struct, so m is a copy and must be stored back afterwards. Each Append
			// post-multiplies, so the root transform comes first and each ancestor follows in
			// Ancestors order.
			foreach (ModelItem item in rootNode.Ancestors)
			{
				if (item.Transform != null)
				{
					m.Append(item.Transform.ToMatrix3D());
				}
			}
			ModelTransform = m;
			Scale = 1;
			// Scale converts model units to feet. For example, 2 meters becomes 2 × 3.28084 = 6.56
			// feet. Feet, and any unit not listed in the switch, keep a Scale of 1.
			if(unit != Units.Feet)
			{
				switch (unit)
				{
					case Units.Inches:
						Scale = 0.08333;
						break;
					case Units.Meters:
						Scale = 3.28084;
						break;
					case Units.Centimeters:
						Scale = 0.0328084;
						break;
					case Units.Millimeters:
						Scale = 0.00328084;
						break;
				}
			}

			GeometryExtractor = new NavisworksGeometryExtractor { DrawingTransform = this.DrawingTransform };

		}

		private string[] GetIgnoreStrings()
		{
			try
			{
				ResourceManager rm = new ResourceManager(typeof(Assemble.Publisher.Navisworks.Properties.stringValues));
				var resourceCulture = CultureInfo.CurrentCulture;
				var resourceData = rm.GetString("ignoreStrings", resourceCulture);
				if (resourceData != null)
				{
					string[] stringArray = resourceData.Split(',');
					return stringArray;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}


		/// <summary>
		/// The name is lowercased with the current culture, and the method returns true at the
		/// first ignore entry found as a substring. Entries are compared exactly as stored, so an
		/// entry with uppercase letters or padding spaces never matches.
		/// </summary>
		public bool SkipByIgnoreString(string name)
		{
			string nameLower = name.ToLower(CultureInfo.CurrentCulture);
			bool skip = false;
			foreach(string ignoreItem in this.IgnoreStrings)
			{
				if (nameLower.Contains(ignoreItem))
				{
					skip = true;
					break;
				}
			}
			return skip;
		}


		public Dictionary<string, List<ModelItem>> categoryModelItems { get; set; } = new Dictionary<string, List<ModelItem>>();
		public abstract IEnumerable<ICategory> GetCategories();
		public bool forceOffset { get; set; }

		public Dictionary<string, int> numInstances { get; set; } = new Dictionary<string, int>();
		public string FileName { get; }
		public string Name { get; }
		public Datasource Datasource { get; set; }
		public long SourceDocumentId { get; }
		public ModelItem RootNode { get; }
		public Matrix3D DrawingTransform { get; }
		public Matrix3D ModelTransform { get; set; }
		public bool isDwg { get; set; }
		public bool isRevit { get; set; }
		public bool isRhino { get; set; }
		public bool isIFC { get; set; }
		public bool isRevitIFCv2 { get; set; }
		public bool isRevitIFCv3 { get; set; }
		public bool isPDS { get; set; }
		public double Scale { get; }
		public double OffsetX { get; }
		public double OffsetY { get; }
		public double OffsetZ { get; }
		public Units Units { get; }
		public IGeometryExtractor GeometryExtractor { get; set; }
		public NavisworksPropertyFactory PropertyFactory { get; set; }
		public string[] IgnoreStrings { get; set; }
	}
}
