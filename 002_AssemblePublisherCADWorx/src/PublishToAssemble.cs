/*
 * Attribute that marks a property for publishing, with a display name and a unit category. When no
 * name is given, CallerMemberName supplies the property's own name.
 */
using System;
using System.Runtime.CompilerServices;

namespace Assemble.Publisher.CADWorx
{
    [AttributeUsage(AttributeTargets.Property)]
    internal class PublishToAssemble : Attribute
    {
        public PublishToAssemble([CallerMemberName] string publishName = null) : this(AssembleUnitType.None, publishName)
        {
        }

        public PublishToAssemble(AssembleUnitType unitType, [CallerMemberName] string publishName = null) : this(publishName, unitType)
        {
        }

        public PublishToAssemble(string publishName, AssembleUnitType unitType)
        {
            // A name that contains a space is used as written; any other name is split into words,
            // so NominalSize becomes Nominal Size. An explicit null name throws here.
            if (publishName.Contains(" "))
            {
                PublishName = publishName;
            }
            else
            {
                PublishName = publishName.SplitByCaseOrNumber();
            }

            UnitType = unitType;
        }

        public string PublishName { get; set; }
        public AssembleUnitType UnitType { get; set; }
    }
}
