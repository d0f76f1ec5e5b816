using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.ViewModels.Transfer;
using Microsoft.Web.WebView2.Core;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Assemble.Publisher.Common.Views.Transfer
{
  /// <summary>
  /// Interaction logic for SignInView.xaml
  /// </summary>
  public partial class SignInView : UserControl
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// InitializeAsync is started without awaiting, so the constructor returns before the browser
    /// or credentials are ready.
    /// </summary>
    public SignInView()
    {
      InitializeComponent();
      InitializeAsync();
    }

    private SignInViewModel ViewModel => DataContext as SignInViewModel;

    /// <summary>
    /// Async void, so any exception thrown here is not observed by the constructor.
    /// </summary>
    private async void InitializeAsync()
    {
      if (!string.IsNullOrEmpty(AutoPublish.Config?.UserEmail) && !string.IsNullOrEmpty(AutoPublish.Config?.BearerToken))
      {
        // if in autoPublish mode we don't want to actuall display the log in browser.
        // instead we send the bearerToken to the authorization object.
        Logger.Info("AutoPublish: using bearerToken");

        // In AutoPublish mode the constructor runs before Caliburn sets DataContext, so ViewModel
        // would be null without this wait.
        await WaitForViewModel();

        ViewModel.SetBearerCredentials(AutoPublish.Config.BearerToken, AutoPublish.Config.UserEmail);

        return;

      }

      // A fixed folder under the temp path keeps the browser profile, and so its cookies, between
      // runs.
      var environment = await CoreWebView2Environment.CreateAsync(
        null, Path.Combine(Path.GetTempPath(), "AssemblePublisher_Browser"), null);
      await LoginBrowser.EnsureCoreWebView2Async(environment);


      // The host object must be registered before navigation so page script can reach it as
      // "assemble".
      LoginBrowser.CoreWebView2.AddHostObjectToScript("assemble",
        new LoginBrowserInterface(ViewModel));

      ViewModel.Browser = LoginBrowser;
      LoginBrowser.Source = new Uri(ViewModel.LoginUrl);

      
      // Cookies are checked after every successful navigation, since sign-in can pass through
      // several pages.
      LoginBrowser.CoreWebView2.NavigationCompleted +=
        async (sender, args) =>
        {
          if (args.IsSuccess)
          {
            await CaptureCookiesAfterLogin();
          }
        };
    }

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 seconds, then throws.
    /// </summary>
    private async Task WaitForViewModel()
    {
      // we want to give a little time for the binding in WPF to actually happen
      // the data context is null until after this method exits....
      for (int i = 0; DataContext == null && i < 100; i++)
      {
        await Task.Delay(100);
      }

      if (DataContext == null)
      {
        Logger.Error("DataContext never got set!");

        throw new Exception("DataContext never got set during AutoPublish test!");
      }
    }

    private void ConfigureAutoLogin(string userName, string password)
    {
      // Runs on every DOMContentLoaded, so each step of a multi-page sign-in is handled as its
      // page loads.
      LoginBrowser.CoreWebView2.DOMContentLoaded += async (s, e) =>
      {
        try
        {
          bool foundLogInPage = await AnyDomElementExists("sign_in", "verify_user_btn", "btnSubmit");

          // skip all this if we are not on the login page....
          if (!foundLogInPage)
            return;

          if (await DomElementExists("sign_in"))
          {
            await LoginBrowser.ExecuteScriptAsync("document.getElementById('sign_in').click();");
          }

          if (await DomElementExists("verify_user_btn"))
          {
            // JsonSerializer.Serialize turns the value into a quoted JavaScript string literal, so
            // quotes in the input cannot break the script.
            await LoginBrowser.ExecuteScriptAsync($"document.getElementById('userName').value = {JsonSerializer.Serialize(userName ?? string.Empty)};");
            await LoginBrowser.ExecuteScriptAsync("document.getElementById('verify_user_btn').click();");
          }

          if (await DomElementExists("btnSubmit"))
          {
            await LoginBrowser.ExecuteScriptAsync($"document.getElementById('password').value = {JsonSerializer.Serialize(password ?? string.Empty)};");
            await LoginBrowser.ExecuteScriptAsync("document.getElementById('btnSubmit').click();");
          }
        }
        catch (Exception exception)
        {
        }
      };
    }

    /// <summary>
    /// ExecuteScriptAsync returns the JSON of the result, so a missing element comes back as the
    /// text "null".
    /// </summary>
    private async Task<bool> DomElementExists(string id)
    {
      var exists = await LoginBrowser.ExecuteScriptAsync($"document.getElementById('{id}');");
      return "null" != exists;
    }

    /// <summary>
    /// Polls up to 100 rounds at 250 ms, about 25 seconds, before giving up.
    /// </summary>
    private async Task<bool> AnyDomElementExists(params string[] ids)
    {
      for(int i = 0; i < 100; i++)
      {
        // try to run script to see if any of the ids exist
        foreach (var id in ids)
        {
          if (await DomElementExists(id))
          {
            return true;
          }
        }

        // if we didn't find any of the elements. wait some time and try again.
        await Task.Delay(250);
      }

      // if we got this far, we never managed to find any of the elements in the document.
      return false;
    }

    private async Task CaptureCookiesAfterLogin()
    {
      var cookies = await LoginBrowser.CoreWebView2.CookieManager.GetCookiesAsync(ViewModel.LoginUrl);

      var cookieData = new Dictionary<string, string>();

      foreach (var cookie in cookies)
      {
        // Only cookies whose names start with the sign-in service prefix are passed on.
        if (cookie.Name.StartsWith("asm.is.svc"))
        {
          cookieData[cookie.Name] = cookie.Value;
        }
      }

      // The view model is only called once at least one matching cookie is found.
      if (cookieData.Count > 0)
      {
        ViewModel.SetAuthCookie(cookieData);
      }
    }
  }


  /// <summary>
  /// AutoDual and ComVisible are required for AddHostObjectToScript to expose these methods to page
  /// script.
  /// </summary>
  [ClassInterface(ClassInterfaceType.AutoDual)]
  [ComVisible(true)]
  public class LoginBrowserInterface
  {
    private readonly SignInViewModel _viewModel;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public LoginBrowserInterface(SignInViewModel viewModel)
    {
      _viewModel = viewModel;
    }

    /// <summary>
    /// Called from page script once the sign-in page has a token.
    /// </summary>
    public void SetBearerCredentials(string bearerToken, string email)
    {
      _viewModel.SetBearerCredentials(bearerToken, email);
    }

    public void AuthenticationError(string error)
    {
      _viewModel.AuthenticationError(error);
    }
  }
}
