/*
 * Placeholder CADWorx entity with settable category and type names, an AutoCAD object and a
 * growing list of child objects, but no parameters.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Publisher.Common.Publishing;

namespace Assemble.Publisher.CADWorx
{
    public class DummyCadWorxEntity : ICadWorxEntity
    {
        private readonly List<DBObject> _children = new List<DBObject>();

        public DummyCadWorxEntity(string category, string type, DBObject acadObject)
        {
            CategoryName = category;
            TypeName = type;
            AcadObject = acadObject;
        }

        /// <summary>
        /// Copies the other entity's children at construction time, so children added to either
        /// entity later are not shared.
        /// </summary>
        public DummyCadWorxEntity(string category, string type, ICadWorxEntity entity) : this(category, type, entity.AcadObject)
        {
            _children.AddRange(entity.Children);
        }

        public string CategoryName { get; set; }

        public string TypeName { get; set; }

        public DBObject AcadObject { get; }

        public IEnumerable<EditableParameter> GetParameters(IDrawingUnits units)
        {
            // Always yields an empty sequence, so this entity contributes no parameters.
            yield break;
        }

        public IEnumerable<DBObject> Children => _children;

        public IEnumerable<DBObject> AcadObjectAndChildren
        {
            // Yields the main object first, then the children in the order they were added.
            get
            {
                yield return AcadObject;
                foreach (var o in Children)
                {
                    yield return o;
                }
            }
        }

        public void AddChild(DBObject childObject)
        {
            _children.Add(childObject);
        }
    }
}
