/*
 * Holds environment settings, where RegistrationUrl falls back to a fixed address chosen by
 * Environment.
 */
namespace Assemble.Public.Api
{
    public class ForgeConfiguration
    {
        public string Realm { get; set; }
        public string Environment { get; set; }
        public string ApiBaseUrl { get; set; }

        private string _registrationUrl;
        public string RegistrationUrl
        {
            get
            {
                // A set value wins. Otherwise Environment must equal "Stg" exactly, since string
                // == is ordinal and case-sensitive, so "stg" or null picks the other address.
                // Assigning null brings the fallback back.
                return _registrationUrl ?? (Environment == "Stg" ? "https://accounts-staging.autodesk.com/register" : "https://accounts.autodesk.com/register");
            }
            set
            {
                _registrationUrl = value;
            }
        }
    }
}
