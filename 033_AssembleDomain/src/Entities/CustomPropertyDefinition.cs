/*
 * Holds the settings for one user-defined property of a category: its name, data type, dimension
 * type, group, and separate parameter transform strings for Revit and AutoCAD.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    public class CustomPropertyDefinition : EntityObject
    {
        public virtual Category Category { get; set; }
        public virtual string Name { get; set; }
        public virtual string RevitParameterTransform { get; set; }
        public virtual string AutoCadParameterTransform { get; set; }
        public virtual string DataType { get; set; }
        public virtual DimensionType DimensionType { get; set; }
        public virtual string PropertyGroup { get; set; }
    }
}
