/*
 * Identifies a view by id and name, together with the id and name of its model.
 */
namespace Assemble.Public.Data.Projects
{
    public class LegacyView
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public int ModelId { get; set; }

        public string ModelName { get; set; }

    }
}
