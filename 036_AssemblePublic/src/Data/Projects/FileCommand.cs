/*
 * Carries a project name, a view name and a comparison flag.
 */
namespace Assemble.Public.Data.Projects
{
    public class FileCommand
    {
        public string ProjectName { get; set; }
        public string ViewName { get; set; }
        public bool IsComparison { get; set; }
    }
}
