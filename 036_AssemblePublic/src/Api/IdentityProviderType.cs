/*
 * Identity provider kinds numbered from 1, so default value 0 matches no member.
 */
namespace Assemble.Public.Api
{
    public enum IdentityProviderType
    {
        AssembleId = 1,
        Ping = 2,
        Forge = 3
    }
}
