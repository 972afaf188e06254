/*
 * Holds OneDrive sign-in settings: the user identifier and display name, plus an access token kept
 * as a data contract member. AuthenticateAsync signs in through a lazily built public client
 * application and fills a new instance. ConnectAsync first tries the stored token with a test
 * drive request; on a bad-token error it falls back to the application's cached account for Id,
 * prompting only when none is cached. TokenStore keeps the identity library's token cache in the
 * file at FilePath, loading it before each cache access and saving it after a change.
 */
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud.OneDrive {
    [DataContract(Name = "onedrive")]
    public sealed class Options : BasicOptions {

        public const string KIND = "onedrive";
        public static readonly ICloud CLOUD = new CloudImpl();

        /// <summary>
        /// Creating options always goes through AuthenticateAsync, so a new configuration starts
        /// with a sign-in.
        /// </summary>
        private sealed class CloudImpl : ICloud {
            public string Kind { get => KIND; }
            public async Task<BasicOptions> CreateOptionsAsync() => await AuthenticateAsync().ConfigureAwait(false);
            public string GetHumanReadableKind(ILocalizer localizer) => localizer.Localize("OneDrive");
        }
        public override ICloud GetCloud() => CLOUD;
        /// <summary>
        /// Id is set by AuthenticateAsync, or by ConnectAsync when it was still null.
        /// </summary>
        public override bool IsConfigured => !string.IsNullOrEmpty(Id);
        const string APP_ID = "00000000-0000-0000-0000-000000000000"; private static readonly string[] Scopes = new[] { "Files.ReadWrite.All" };
        private static readonly TokenCache tokenCache = new TokenCache();
        /// <summary>
        /// Lazy, so the application and its file-backed cache are built at the first sign-in or
        /// connect; FilePath must be set before then.
        /// </summary>
        private static readonly Lazy<PublicClientApplication> App
                    = new Lazy<PublicClientApplication>(() => new PublicClientApplication(APP_ID, "https://login.microsoftonline.com/common/", TokenStore.GetCache()));

        public sealed class TokenStore {
            public static string FilePath;
            private static readonly TokenCache tokenCache = new TokenCache();
            private static readonly Object tokenLock = new Object();

            /// <summary>
            /// Registers both notifications on the one shared cache under the lock, then hands that
            /// cache to the application.
            /// </summary>
            public static TokenCache GetCache() {
                lock (tokenLock) {
                    tokenCache.SetBeforeAccess(BeforeAccessNotification);
                    tokenCache.SetAfterAccess(AfterAccessNotification);
                    return tokenCache;
                }
            }

            /// <summary>
            /// Reloads the cache from disk before every access, passing null when the file does not
            /// exist yet.
            /// </summary>
            public static void BeforeAccessNotification(TokenCacheNotificationArgs args) {
                lock (tokenLock) {
                    args.TokenCache.Deserialize(
                    System.IO.File.Exists(FilePath)
                      ? System.IO.File.ReadAllBytes(FilePath)
                      : null);
                }
            }

            /// <summary>
            /// Saves only when the library reports a change, then clears the flag so unchanged data
            /// is not written again.
            /// </summary>
            public static void AfterAccessNotification(TokenCacheNotificationArgs args) {
                if (args.TokenCache.HasStateChanged) {
                    lock (tokenLock) {
                        System.IO.File.WriteAllBytes(FilePath, args.TokenCache.Serialize());
                        args.TokenCache.HasStateChanged = false;
                    }
                }
            }
        }

        /// <summary>Prompts the user for credentials and returns the resulting Options.</summary>
        public static async Task<Options> AuthenticateAsync() {
            var options = new Options();
            // The identifier returned here becomes Id, the account that later ConnectAsync calls
            // must match.
            var authResult = await App.Value.AcquireTokenAsync(Scopes);
            options.Id = authResult.User.Identifier;
            options.UpdateToken(authResult);
            return options;
        }
        /// <summary>Connects with the stored token; if it is missing or rejected, acquires a new one for the same user.
        /// It may throw.</summary>
        public override async Task<ICloudConnection> ConnectAsync() {
            if (token != null) {
                try {
                    var client = ConnectClient(token);
                    // Only an InvalidAuthenticationToken failure is caught below; any other error
                    // from this call propagates.
                    await client.Me.Drive.Request().GetAsync(); /* To check the correctness, we do a call */
                    return new Connection(client, this);
                } catch (ServiceException e) when (e.IsBadTokenError()) { }
            }
            // When no cached account matches Id, the user signs in again, and a different account
            // than the recorded one throws UserMismatch.
            var user = App.Value.GetUser(Id);
            if (user == null) {
                var authResult = await App.Value.AcquireTokenAsync(Scopes);
                user = authResult.User;
                if (Id == null) Id = user.Identifier;
                else if (Id != user.Identifier) throw new Error.Auth.UserMismatch() { options = this };
            }
            
            // The client fetches a token silently before each request and stores it through
            // UpdateToken, so the saved token stays current for the next ConnectAsync.
            return new Connection(ConnectClient( async () => UpdateToken(await App.Value.AcquireTokenSilentAsync(Scopes, user)) ), this);
        }

        private string UpdateToken(AuthenticationResult result) {
            User = result.User.Name;
            token = result.AccessToken;
            return token;
        }

        static GraphServiceClient ConnectClient(string token) =>
            ConnectClient(() => Task.FromResult(token));
        /// <summary>
        /// Awaits getToken for every outgoing request and sets the result as its bearer header.
        /// </summary>
        static GraphServiceClient ConnectClient(Func<Task<string>> getToken)
            => new GraphServiceClient(new DelegateAuthenticationProvider(async requestMessage => requestMessage.Headers.Authorization = new AuthenticationHeaderValue("bearer", await getToken())));

        private string Update(AuthenticationResult authResult) {
            Id = authResult.User.Identifier;
            User = authResult.User.Name;
            token = authResult.AccessToken;
            return authResult.AccessToken;
        }
        /// <summary>
        /// When null, ConnectAsync skips the test request and goes straight to the cached-account
        /// lookup.
        /// </summary>
        [DataMember]
        private string token;

        private Options() { }
    }

    internal static class ServiceException_Auth {
        /// <summary>
        /// Connection and ConnectAsync use this code to tell a rejected token from other Graph
        /// errors.
        /// </summary>
        internal static bool IsBadTokenError(this ServiceException exception) => exception.Error.Code == "InvalidAuthenticationToken";
    }
}
