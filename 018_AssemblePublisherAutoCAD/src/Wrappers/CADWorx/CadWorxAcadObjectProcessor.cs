/*
 * Publishes CADWorx entities found among AutoCAD database objects. Every object is first passed to
 * a CADWorx object processor, which collects the entities it recognizes and keeps the other
 * objects aside. Each entity is then filed under its category, using a shared type builder and a
 * parameter provider. The objects that were not recognized are returned for other handling. All
 * work happens when ProcessAcadObjects is called, not when the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Publishing;
using Assemble.Publisher.CADWorx;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Domain.Interfaces;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers.CADWorx
{
	public class CadWorxAcadObjectProcessor : IAcadObjectProcessor
	{
		#region Private Fields

		private CadWorxObjectProcessor _cadWorxObjectProcessor;
		private CadWorxTypeBuilder _cadWorxTypeBuilder;
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private AcadDocument _owningDocument;

		#endregion

		#region Public Properties

		public long SourceDocumentId { get; set; }

		public IEnumerable<DBObject> ProcessAcadObjects(AcadDocument owningDocument, IEnumerable<DBObject> dbObjects)
		{
			// ProcessCadWorxEntity reads these fields, so they must be set before the entity loop.
			// A new processor on each call keeps entities from earlier calls out of this run.
			_owningDocument = owningDocument;
			_cadWorxTypeBuilder = new CadWorxTypeBuilder();
			_cadWorxObjectProcessor = new CadWorxObjectProcessor(owningDocument.Transaction) { ModelName = owningDocument.Name };
			foreach (var dbObject in dbObjects)
			{
				_cadWorxObjectProcessor.ProcessAcadObject(dbObject);
			}

			foreach (var cwent in _cadWorxObjectProcessor.CadWorxEntities)
			{
				// A failure on one entity is logged and the loop moves on to the next. This
				// includes a null category name, which the dictionary lookup rejects.
				try
				{
					ProcessCadWorxEntity(cwent);
				}
				catch (System.Exception e)
				{
					Logger.Warn(e, $"Warning: Failed to process CADWorx {cwent.AcadObject.GetType().Name} {cwent.AcadObject.Handle.Value}");
				}
			}

			return _cadWorxObjectProcessor.PlainAutoCadObjects;
		}

		public double xOffset { get; set; }
		public double yOffset { get; set; }

		#endregion

		#region Private Methods
		private void ProcessCadWorxEntity(ICadWorxEntity cwent)
		{
			var category = _owningDocument.CategoryCatalog.GetOrCreateCategory(cwent.CategoryName);

			var parameterProviders = new List<IHasParameters> { new CadWorxParametersProvider(cwent, _owningDocument.DrawingUnits), new AcadDocumentParameters(_owningDocument)};
			// A single type builder is shared by all entities, so its entity must be set before
			// each CreateAndStoreObject call for the right type name to be used.
			_cadWorxTypeBuilder.CadWorxEntity = cwent;
			var acadObject = category.CreateAndStoreObject(cwent.AcadObject, _cadWorxTypeBuilder, _owningDocument.SourceDocumentId, parameterProviders);
			// The geometry is built from the object together with its children.
			acadObject.AcadGeometry = _owningDocument.TryCombineGeometry(cwent.AcadObjectAndChildren, xOffset, yOffset);
		}

		#endregion
		private class CadWorxTypeBuilder : ITypeCreator
		{
			public ICadWorxEntity CadWorxEntity { get; set; } = null;

			public bool CanCreate(DBObject dbObject, ICategory category)
			{
				return CadWorxEntity != null;
			}

			public IObject Create(DBObject dbObject, ICategory category, long sourceDocumentId)
			{
				return new GenericAcadType(sourceDocumentId, CadWorxEntity.TypeName, GetTypeId(dbObject, category));
			}

			/// <summary>
			/// The id depends only on TypeName, so entities that share a type name get the same
			/// type id.
			/// </summary>
			public long GetTypeId(DBObject dbObject, ICategory category)
			{
				return WrapperUtilities.GetArtificialInt64IdFromName("Type: CadWorxTypeFactory - " + CadWorxEntity.TypeName);
			}
		}

		private class CadWorxParametersProvider : IHasParameters
		{
			private readonly ICadWorxEntity _cadWorxEntity;
			private readonly IDrawingUnits _units;

			public CadWorxParametersProvider(ICadWorxEntity cadWorxEntity, IDrawingUnits units)
			{
				_cadWorxEntity = cadWorxEntity;
				_units = units;
			}

			public IEnumerable<IParameter> Parameters
			{
				get
				{
					yield return new EditableParameter("Handle", _cadWorxEntity.AcadObject.Handle.ToString());
					if (_cadWorxEntity.AcadObject is Autodesk.AutoCAD.DatabaseServices.Entity entity)
					{
						// Keeps the part after the last '|': "Site|Pipes" becomes "Pipes", and a
						// name without '|' is kept whole.
						yield return new EditableParameter("Layer", entity.Layer.Split('|').Last());
					}
					yield return new EditableParameter("Authoring Source","CADWorx"){ SourceParameterGroup = "Identity Data"};
					foreach (var parameter in _cadWorxEntity.GetParameters(_units))
					{
						yield return new EditableParameter(parameter.Name, parameter.Value, parameter.Type, parameter.UnitType, parameter.SourceParameterGroup);
					}
				}
			}
		}
	}
}
