/*
 * Carries only the total issue count.
 */
namespace Assemble.Public.Data.Issues
{
    public class Bim360IssueInfo
    {
        public Bim360IssueInfo()
        {
        }

        public int TotalIssueCount { get; set; }
    }
}
