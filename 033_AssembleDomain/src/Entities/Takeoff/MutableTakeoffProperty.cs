/*
 * Defines a stored takeoff property and an expanded variant that adds display flags.
 * CategoryAssociation holds a comma-separated category list. Its split and sorted form is cached
 * on first read and cleared whenever the string is set. ValidForCategory checks against that list
 * and treats an empty list as matching every category. ExpandedMutableProperty copies a base
 * property's values and derives its group fields from DefaultGroup.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Assemble.Common.Dto.Utility;
    using Assemble.Domain.Core;

    public class MutableTakeoffProperty : EntityObject
    {
        private string[] _associatedCategoryNames;
        private string _categoryAssociation;

        public virtual string Name { get; set; }

        public virtual string Label { get; set; }

        public virtual string Context { get; set; }

        public virtual string EditType { get; set; }

        public virtual string DataType { get; set; }

        public virtual string DefaultGroup { get; set; }

        public virtual string CategoryAssociation
        {
            get
            {
                return _categoryAssociation;
            }

            // reset cache anytime we update the source category string
            set
            {
                _associatedCategoryNames = null;
                _categoryAssociation = value;
            }
        }

        public virtual bool Required { get; set; }

        public virtual decimal? MinimumValue { get; set; }

        public virtual string Mask { get; set; }

        public virtual RevitUpdateTypes RevitUpdateType { get; set; }

        /// <summary>
        /// Context is parsed ignoring case. A null or unrecognized value throws whenever this is
        /// read.
        /// </summary>
        public virtual EditContext EditContext =>
            Enum.TryParse(Context, true, out EditContext context)
                ? context
                : throw new InvalidOperationException("Must specify an available context");

        /// <summary>
        ///     Categories with which this property is relevant
        /// </summary>
        public virtual IEnumerable<string> AssociatedCategoryNames
        {
            get
            {
                // Entries are not trimmed, so "A, B" yields "A" and " B". A blank or null string
                // caches an empty array.
                return _associatedCategoryNames ??= string.IsNullOrWhiteSpace(CategoryAssociation)
                    ? new string[] { }
                    : CategoryAssociation.Split(',').OrderBy(x => x).ToArray();
            }
        }

        public virtual bool ValidForCategory(string categoryName)
        {
            // Example: with no associated categories, any name returns true. With "Doors,Walls",
            // only those exact strings return true.
            return AssociatedCategoryNames.Any(c => c == categoryName) || !AssociatedCategoryNames.Any();
        }

        public virtual string ReferencedCategory { get; set; }

        public override string ToString()
        {
            return "MutableTakeoffProperty" + Name;
        }
    }

    public class ExpandedMutableProperty : MutableTakeoffProperty
    {
        public ExpandedMutableProperty()
        {
        }

        public ExpandedMutableProperty(MutableTakeoffProperty property)
        {
            ObjectCopier.CopyObjectValues(property, this);
            // The match is an exact string comparison, so "assemble" leaves IsAssemble false.
            IsAssemble = property.DefaultGroup == "Assemble";
            ParameterGroup = property.DefaultGroup;
        }

        public virtual bool IsAssemble { get; set; }

        public virtual bool IsReadOnly { get; set; }

        public virtual string ParameterGroup { get; set; }
    }
}
