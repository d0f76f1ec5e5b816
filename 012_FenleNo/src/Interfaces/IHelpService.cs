/*
 * Builds a help configuration from a base application URL string.
 */
using Assemble.Domain.Entities.Help;

namespace FenleNo.Interfaces
{
    public interface IHelpService
    {
        HelpConfig GetHelpConfig(string baseApplicatioUrl);
    }
}
