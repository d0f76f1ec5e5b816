/*
 * Turns a stream of AutoCAD database objects into published objects. Each object the category
 * builder accepts is filed under its category, together with parameters from several providers and
 * its geometry. Rejected objects are yielded back to the caller. Nothing runs until the result is
 * enumerated, and each object is handled as the caller pulls it.
 */
using System.Collections.Generic;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Wrappers;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Publishing
{
	public class BuildingWorksAcadObjectProcessor : IAcadObjectProcessor
	{
		#region ContructorPrivate Fields

		private readonly BuildingWorks _buildingWorks;
		private readonly IDrawingUnits _units;
		private double _xOffset = double.NaN;
		private double _yOffset = double.NaN;

		#endregion

		#region Constructor

		public BuildingWorksAcadObjectProcessor(BuildingWorks buildingWorks, IDrawingUnits units)
		{
			_buildingWorks = buildingWorks;
			_units = units;
		}

		#endregion

		#region Public Properties

		public double xOffset { get; set; }
		public double yOffset { get; set; }

		public IEnumerable<DBObject> ProcessAcadObjects(AcadDocument owningDocument,
			IEnumerable<DBObject> dbObjects)
		{
			foreach (var dbObject in dbObjects)
			{
				// A rejected object is yielded and its category stays null, so the block below is
				// skipped. An accepted object with no category name is neither yielded nor stored.
				if (!owningDocument.CategoryCatalog.GetOrCreateCategory(dbObject,
					    _buildingWorks.CategoryBuilder, out var category))
				{
					yield return dbObject;
				}

				if (category != null)
				{
					var parameterProviders = new List<IHasParameters>
					{
						new AcadAecPipeProperties(dbObject, _units),
						new AcadAecPartData(dbObject),
						new AcadObjectParameters(dbObject, _buildingWorks.ParameterBuilder,
							_buildingWorks.UnitBuilder),
						new AcadComObjectParameters(dbObject, _buildingWorks.UnitBuilder, _units),
						new AcadLinkedObjectParameters(dbObject, _buildingWorks, new [] {"SystemId","RoutingPreferenceId"}),
						new AcadDocumentParameters(owningDocument)
					};

					if (owningDocument?.Configuration != null)
					{
						category.Configuration = owningDocument.Configuration;
					}

					var acadObject = category.CreateAndStoreObject(dbObject, _buildingWorks.TypeBuilder,
						owningDocument.SourceDocumentId, parameterProviders);
					// The offsets are multiplied by the document transform's scale: with xOffset
					// 10 and a scale of 0.5, the value passed is 5.
					var scale = owningDocument.Transform.GetScale();
					acadObject.AcadGeometry =
						owningDocument.TryExtractGeometry(dbObject, xOffset * scale, yOffset * scale);
				}

				category = null; //drop the reference
			}
		}

		#endregion
	}
}
