/*
 * Holds the serialized settings of one Dropbox account, including its access token, and opens
 * connections with it. ConnectToCloud first tries the stored token. On an AuthException it runs
 * the interactive OAuth flow again and accepts the new token only for the same account Id.
 * AuthenticateAsync builds a fresh Options from the token the flow returns, filling in uid,
 * display name, email and drive space. CLOUD exposes the kind and creates options through that
 * same flow.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Dropbox.Api;
using Dropbox.Api.Users;

namespace Meltara.CloudMounter.Cloud.Dropbox
{
  /// <summary>
  /// Dropbox-specific <see cref="CloudOptions" />
  /// </summary>
  [DataContract(Name = KIND)]
  public class Options : CloudOptions
  {
    public const string KIND = "dropbox";

    public static readonly ICloud CLOUD = new CloudImpl();
    public static Func<IRedirectAuthenticatorUI> AuthenticatorUIFactory;

    private const string APP_KEY = "YOUR_DROPBOX_APP_KEY";
    private const string APP_REDIRECT_URI = "http://localhost/dropbox";

    [DataMember(Name = "token")]
    string token;

    public override ICloud GetCloud()
    {
      return CLOUD;
    }

    protected override async Task<ICloudConnection> ConnectToCloud()
    {
      // The first attempt uses the stored token. Only an AuthException falls through to
      // re-authentication; any other failure propagates.
      var dropbox = new DropboxClient(token);
      try
      {
        var result = await dropbox.Users.GetCurrentAccountAsync();

        Account = result.Email;

        return new Connection(dropbox, this);
      }
      catch (AuthException)
      {
        dropbox.Dispose();
      }

      var opt = await AuthenticateAsync();

      // If the browser sign-in returns a different uid than the stored Id, a UserMismatch is
      // thrown and the stored token is left unchanged.
      if (Id != opt.Id)
        throw new Error.Auth.UserMismatch { options = this };

      this.token = opt.token;
      this.User = opt.User;

      // A new client is built because the one using the old token was disposed in the catch.
      return new Connection(new DropboxClient(token), this);
    }

    internal DriveInfo UpdateDriveSpace(DriveInfo info)
    {
      this.DriveSpace = info;
      return info;
    }

    #region Authenticate

    public static async Task<Options> AuthenticateAsync()
    {
      // AuthenticatorUIFactory must be assigned before this call. A null result from Run means the
      // sign-in was cancelled.
      var auth = new Authenticator().Run(AuthenticatorUIFactory());

      if (auth == null) throw new Error.Auth.Cancelled();


      // The client is disposed when this method returns. The Connection made below uses it only
      // for the GetDrive call.
      using var dropbox = new DropboxClient(auth.AccessToken);
      var user = await dropbox.Users.GetCurrentAccountAsync();

      var opt = new Options(auth.AccessToken)
      {
        Id = auth.Uid,
        User = user.Name.DisplayName,
        Account = user.Email
      };
      opt.DriveSpace = new Connection(dropbox, opt).GetDrive();

      return opt;
    }
    #endregion Authenticate

    private Options(string token)
    {
      this.token = token;
    }

    #region CLOUD impl
    sealed class CloudImpl : ICloud
    {
      public string Kind => KIND;
      /// <summary>
      /// Task.Run starts the authentication on the thread pool rather than on the caller's context.
      /// </summary>
      public async Task<BasicOptions> CreateOptionsAsync() => await Task.Run<Options>(AuthenticateAsync);
      public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("Dropbox");
    }
    #endregion CLOUD impl

    #region Authenticator
    class Authenticator : RedirectingAuthenticationBase<OAuth2Response>
    {
      /// <summary>
      /// Uses the token response type, so the access token comes back in the redirect URI fragment
      /// together with expectedState.
      /// </summary>
      protected override Uri AuthorizingUri
        => DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Token, APP_KEY, RedirectUriString, state: expectedState);

      protected override string RedirectUriString { get; } = APP_REDIRECT_URI;

      /// <summary>
      /// We generate a random string and validate against this after the auth token is returned to us
      /// </summary>
      readonly string expectedState = Guid.NewGuid().ToString("N");

      /// <summary>
      /// A fragment that fails to parse yields true with a null value. A matching state yields true
      /// with the token, and a mismatched state yields false with a null value.
      /// </summary>
      protected override bool TryParse(Uri redirectUri, out OAuth2Response value)
      {
        try
        {
          value = DropboxOAuth2Helper.ParseTokenFragment(redirectUri);
        }
        catch (ArgumentException)
        {
          //URL is not what we expect or url was cancel=true&state=xxx
          value = null;
          return true; // Cancelled
        }

        // check if there was a CSRF issue
        if (value.State == expectedState)
          return true;

        value = null;
        return false;
      }
    }
    #endregion Authenticator
  }
}
