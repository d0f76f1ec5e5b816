namespace Assemble.Publisher.Common.Interfaces
{
    /// <summary>
    /// Signs the user out of the web application at the given address.
    /// </summary>
    public interface ILogout
    {
        void Logout(string baseUrl);
    }
}
