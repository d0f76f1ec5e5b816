/*
 * A sign-in dialog screen that sends the entered email and password to an injected client and
 * closes with the outcome. The Email and Password setters store their values and raise
 * CanExecuteChanged on the sign-in command, and Email also notifies bindings. SignIn awaits
 * authorization and treats a null result string as success, while any other string is shown as the
 * failure message.
 */
using Assemble.Api.Auth;
using Caliburn.Micro;
using GalaSoft.MvvmLight.Command;
using System.Security;
using System.Windows;
using System.Windows.Input;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    public interface IAssembleClient
    {
        System.Threading.Tasks.Task<string> AuthorizeAsync(string email, SecureString password, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
    }

    public class NewSignInViewModel2 : Screen
    {
        private readonly IAssembleClient _client;
        private string _email;
        private SecureString _password;

        public NewSignInViewModel2(IAssembleClient client)
        {
            _client = client;
            SignInCommand = new RelayCommand(SignIn, false);
        }

        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                ((RelayCommand)SignInCommand).RaiseCanExecuteChanged();
                NotifyOfPropertyChange(() => Email);
            }
        }

        public SecureString Password
        {
            // The getter is private, so the password can be set from outside but only read inside
            // this class.
            private get => _password;
            set
            {
                _password = value;
                ((RelayCommand)SignInCommand).RaiseCanExecuteChanged();
            }
        }

        public UserCredential UserCredential { get; private set; }

        public ICommand SignInCommand { get; }

        private bool CanSignIn()
        {
            return Email.Length > 0 && Password.Length > 0;
        }

        private async void SignIn()
        {
            var task = _client.AuthorizeAsync(Email, Password);
            // Awaiting frees the calling thread until authorization finishes; a faulted task throws
            // its exception here.
            await task;

            // The task has already completed here, so reading Result does not block.
            if (task.Result is null)
            {
                MessageBox.Show($"Succesfully signed in with '{Email}'", "Sign-in Successful", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // TryClose(true) closes the screen with true as the dialog result, and the failure
                // branch passes false.
                TryClose(true);
            }
            else
            {
                MessageBox.Show(task.Result, "Sign-in Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                TryClose(false);
            }
        }
    }
}
