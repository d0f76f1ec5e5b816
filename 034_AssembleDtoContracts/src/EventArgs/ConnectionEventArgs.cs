/*
 * Event data for connection events: the target URL, a bearer token, and a Handled flag that
 * handlers may set.
 */
namespace Assemble.Dto.Contracts.EventArgs
{
    public class ConnectionEventArgs : System.EventArgs
    {
        public string URL { get; set; }

        public string BearerToken { get; set; }

        public bool Handled { get; set; }
    }
}
