/*
 * Describes one filter on offer by identifier, name, unit, type, data type and property source,
 * optionally tied to a version.
 */
namespace Assemble.Domain.BusinessObjects
{
    public class AvailableFilter
    {
        public int? VersionId { get; set; }
        public virtual string Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Unit { get; set; }
        public virtual string Type { get; set; }
        public virtual string DataType { get; set; }
        public PropertySource Source { get; set; }
    }
}
