/*
 * Contract for a remote service client that holds a URL and credentials. AsyncConnect reports its
 * outcome through a bool callback and can optionally authenticate. Three events raise
 * ConnectionEventArgs for the unauthenticated, cannot-connect and version-mismatch cases.
 */
namespace Assemble.Dto.Contracts
{
    public interface IDistributedAuthenticatedService
    {
        void SetCredentials(string bearerToken, string email);

        string URL { get; set; }

        event System.EventHandler<Assemble.Dto.Contracts.EventArgs.ConnectionEventArgs> Unauthenticated;

        event System.EventHandler<Assemble.Dto.Contracts.EventArgs.ConnectionEventArgs> CannotConnect;

        event System.EventHandler<Assemble.Dto.Contracts.EventArgs.ConnectionEventArgs> ServiceVersionMismatch;

        void AsyncConnect(System.Action<bool> callback, bool authenticate);
    }
}
