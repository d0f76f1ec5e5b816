/*
 * Visibility setting for a definition at a given level, exposed through IToggle with IsOn
 * mirroring IsVisible.
 */
using Assemble.Public.Data;

namespace Assemble.Domain.BusinessObjects
{
    public class VisibilityToggle: IToggle
    {
        public int Id { get; set; }
        public VisibilityToggleDefinition Definition { get; set; }
        public bool IsVisible { get; set; }
        public VisibilityToggleLevel Level { get; set; }
        public int VisibilityToggleDefinitionId { get; set; }
        /// <summary>
        /// Reads through Definition, so a null Definition throws NullReferenceException.
        /// </summary>
        public string Name => Definition.Name;
        public bool IsOn => IsVisible;
    }
}
