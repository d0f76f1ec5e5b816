/*
 * Request body asking which of the listed permissions apply to the given typed resources within
 * one project.
 */
namespace Assemble.Public.Data.BIM360
{
    public class CheckPermissionsRequest
    {
        public string ProjectId { get; set; }
        public string[] Permissions { get; set; }
        public PermissionResource[] Resources { get; set; }
    }

    public class PermissionResource
    {
        public string Type { get; set; }
        public string Id { get; set; }
    }
}
