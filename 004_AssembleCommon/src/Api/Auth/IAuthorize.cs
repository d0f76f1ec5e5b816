using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Api.Auth
{
    /// <summary>
    /// Signs a user in to an Assemble site and gives the credential to call it with.
    /// </summary>
    public interface IAuthorize
    {
        Task<UserCredential> AuthorizeAsync(CancellationToken cancellationToken = default);
        Task<UserCredential> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);
        Task LogoutAsync();
    }
}
