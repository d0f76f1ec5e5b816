/*
 * Links an organization id to a client id and a name.
 */
namespace Assemble.Domain.Entities;

public class ClientOrganization
{
    public int OrganizationId { get; set; }

    public string ClientId { get; set; }

    public string Name { get; set; }
}
