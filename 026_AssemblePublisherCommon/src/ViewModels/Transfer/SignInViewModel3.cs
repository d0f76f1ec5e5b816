/*
 * A login screen built around a URL; Accept builds a credential from an email and token and closes
 * with true, Cancel closes with false.
 */
using Assemble.Api.Auth;
using Caliburn.Micro;
using System;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    public class SignInViewModel3 : Screen
    {
        public SignInViewModel3(Uri loginUrl)
        {
            LoginUrl = loginUrl;
        }

        public Uri LoginUrl { get; }

        public UserCredential UserCredential { get; private set; }

        public void Accept(string email, string token)
        {
            UserCredential = new UserCredential(email, token)
            {
                SiteUri = new Uri(LoginUrl.GetLeftPart(UriPartial.Authority))
            };

            TryClose(true);
        }

        public void Cancel()
        {
            TryClose(false);
        }
    }
}
