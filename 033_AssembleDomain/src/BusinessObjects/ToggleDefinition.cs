/*
 * Name and on/off pair implementing IToggle; the parameterless constructor leaves Name null and
 * IsOn false.
 */
using Assemble.Public.Data;

namespace Assemble.Domain.BusinessObjects
{
    public class ToggleDefinition: IToggle
    {
        public ToggleDefinition()
        {

        }
        public ToggleDefinition(string name, bool isOn)
        {
            Name = name;
            IsOn = isOn;
        }
        public string Name { get; set; }
        public bool IsOn { get; set; }
    }
}
