/*
 * Request body holding only a client id and an organization name; RegisterApplicationRequest
 * extends it.
 */
namespace Assemble.Public.Api.Apps
{
    public class RemoveApplicationRequest
    {
        public string ClientId { get; set; }
        public string OrganizationName { get; set; }
    }
}
