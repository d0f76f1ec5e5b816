/*
 * Named toggle definition with an id and a visibility flag.
 */
namespace Assemble.Domain.BusinessObjects
{
    public class VisibilityToggleDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsVisible { get; set; }
    }
}
