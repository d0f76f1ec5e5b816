/*
 * Describes one level of a data tree: its level number, the column it maps to, and internal and
 * display names.
 */
namespace Assemble.Domain.Entities
{
    public class DataTreeLevel
    {
        public string ColumnName { get; set; }
        public string LevelName { get; set; }
        public string LevelDisplayName { get; set; }
        public int DataTreeId { get; set; }
        public int Level { get; set; }
    }
}
