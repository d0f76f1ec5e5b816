/*
 * Carries one property update for a source element as a plain set of settable properties with no
 * logic of its own. Value is untyped, and ReferencedCategoryId is nullable, so a missing
 * referenced category is shown as null.
 */
namespace Assemble.Domain.Entities.Takeoff
{
    public class PropertyUpdateBean
    {
        public virtual long SourceId { get; set; }

        public virtual string UniqueId { get; set; }

        public virtual int CategoryId { get; set; }

        public virtual string CategoryName { get; set; }

        public virtual string RevitCategoryName { get; set; }

        public virtual string Property { get; set; }

        public virtual string Label { get; set; }

        public virtual object Value { get; set; }

        public virtual string SourceParameterType { get; set; }

        public virtual bool IsType { get; set; }

        public virtual string ReferencedCategoryName { get; set; }

        public virtual int? ReferencedCategoryId { get; set; }

        public virtual bool IsCustom { get; set; }
    }
}
