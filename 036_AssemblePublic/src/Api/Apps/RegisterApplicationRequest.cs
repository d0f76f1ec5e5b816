/*
 * Request for registering an application. It inherits ClientId and OrganizationName and adds a
 * name, description, secret and two token lifetimes.
 */
namespace Assemble.Public.Api.Apps
{
    public class RegisterApplicationRequest : RemoveApplicationRequest
    {
        public RegisterApplicationRequest()
        {
            // The two defaults use different units: 900 seconds is 15 minutes of access, and 480
            // minutes is 8 hours of refresh.
            AccessTokenExpirationInSeconds = 900;
            RefreshTokenExpirationInMinutes = 480;
        }
        public int AccessTokenExpirationInSeconds { get; set; }
        public int RefreshTokenExpirationInMinutes { get; set; }
        public string Description { get; set; }
        public string AppName { get; set; }
        public string ClientSecret { get; set; }
    }
}
