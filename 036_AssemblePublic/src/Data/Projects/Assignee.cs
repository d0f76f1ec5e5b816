/*
 * Plain name and email pair, used as the assignee of an issue instance.
 */
namespace Assemble.Public.Data.Projects
{
    public class Assignee
    {
        public Assignee()
        {
        }

        public string Name { get; set; }
        public string Email { get; set; }
    }
}
