/*
 * Base for CADWorx entities built from an object's extended data buffer. GetParameters collects
 * parameters in a fixed order. It starts with the subclass's own parameters from
 * GetEntityParameters. Then come the custom data and insulation parameters read from AcadObject,
 * and last the AssembleProperties entries for this entity. A null custom-data or insulation result
 * adds nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    /// <summary>
    /// A CADWorx entity read from its extended data: the entity's own parameters, then its custom data, insulation and
    /// [PublishToAssemble] properties.
    /// </summary>
    public abstract class CadWorxXDataEntity : CadWorxXDataEntityData, ICadWorxEntity
    {
        private readonly List<DBObject> _children = new List<DBObject>();

        /// <summary>
        /// Starts with an empty buffer and leaves AcadObject null.
        /// </summary>
        protected CadWorxXDataEntity() : base(new ResultBuffer())
        {
        }

        protected CadWorxXDataEntity(DBObject dbObject, ResultBuffer xData) : base(xData)
        {
            AcadObject = dbObject;
        }

        public DBObject AcadObject { get; }

        public IEnumerable<DBObject> Children => _children;

        /// <summary>
        /// Yields the object first, then the children in the order they were added.
        /// </summary>
        public IEnumerable<DBObject> AcadObjectAndChildren => new[] { AcadObject }.Concat(_children);

        protected abstract IEnumerable<EditableParameter> GetEntityParameters(IDrawingUnits units);

        public override IEnumerable<EditableParameter> GetParameters(IDrawingUnits units)
        {
            // ToList copies the subclass's sequence into a new list, so the AddRange calls below
            // append to that copy.
            var parameters = GetEntityParameters(units).ToList();
            parameters.AddRange(CadWorxCustomData.GetCustomData(AcadObject)?.GetParameters(units) ?? Enumerable.Empty<EditableParameter>());
            parameters.AddRange(CadWorxInsulationData.GetInsulation(AcadObject)?.GetParameters(units) ?? Enumerable.Empty<EditableParameter>());
            parameters.AddRange(AssembleProperties.GetAssembleProperties(this, units));
            return parameters;
        }
    }
}
