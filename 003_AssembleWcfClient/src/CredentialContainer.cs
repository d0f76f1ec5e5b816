/*
 * Holds one process-wide Credentials object that the message inspector reads on every request.
 */
using Assemble.Wcf.Contracts;

namespace Assemble.Wcf.Client
{
    public class CredentialContainer
    {
        private static Credentials _credentials = new Credentials();

        public static Credentials Credentials { get { return _credentials; } set { _credentials = value; } }
    }
}
