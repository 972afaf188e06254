// Stand-in for Microsoft.Identity.Client (MSAL) 1.x, with only the members that
// Meltara.CloudMounter.Cloud.OneDrive calls. Instead of Microsoft's sign-in page, AcquireTokenAsync
// signs in the account that MSAL_STANDIN_ACCOUNT names (unset: the user cancelled the sign-in) and
// issues a new token. Issued tokens are listed in the file "tokens" of the folder ONEDRIVE_STANDIN_ROOT,
// where the Microsoft.Graph stand-in accepts them; a token removed from that list is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Identity.Client {
    public interface IUser {
        string Identifier { get; }
        string Name { get; }
    }
    internal sealed class User : IUser {
        internal User(string account) => Identifier = account;
        public string Identifier { get; }
        public string Name => Identifier;
    }
    public sealed class AuthenticationResult {
        internal AuthenticationResult(IUser user, string accessToken) {
            User = user;
            AccessToken = accessToken;
        }
        public IUser User { get; }
        public string AccessToken { get; }
    }

    public sealed class TokenCacheNotificationArgs {
        public TokenCache TokenCache { get; internal set; }
    }
    /// <summary>Holds each signed-in account with its latest token; serialized as lines "account\ttoken".</summary>
    public sealed class TokenCache {
        private Action<TokenCacheNotificationArgs> beforeAccess, afterAccess;
        internal Dictionary<string, string> tokens = new Dictionary<string, string>();
        public bool HasStateChanged { get; set; }
        public void SetBeforeAccess(Action<TokenCacheNotificationArgs> notification) => beforeAccess = notification;
        public void SetAfterAccess(Action<TokenCacheNotificationArgs> notification) => afterAccess = notification;
        public byte[] Serialize() => Encoding.UTF8.GetBytes(string.Concat(tokens.Select(t => t.Key + "\t" + t.Value + "\n")));
        public void Deserialize(byte[] state)
            => tokens = (state == null ? "" : Encoding.UTF8.GetString(state)).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Split('\t')).ToDictionary(line => line[0], line => line[1]);
        internal T Access<T>(Func<T> use) {
            var args = new TokenCacheNotificationArgs { TokenCache = this };
            beforeAccess?.Invoke(args);
            try {
                return use();
            } finally {
                afterAccess?.Invoke(args);
            }
        }
    }

    public sealed class PublicClientApplication {
        private readonly TokenCache cache;
        public PublicClientApplication(string clientId, string authority, TokenCache userTokenCache) => cache = userTokenCache;

        public async Task<AuthenticationResult> AcquireTokenAsync(string[] scopes) {
            var account = Environment.GetEnvironmentVariable("MSAL_STANDIN_ACCOUNT");
            if (string.IsNullOrEmpty(account)) throw new OperationCanceledException("The sign-in was cancelled.");
            return cache.Access(() => Issue(account));
        }
        /// <summary>Gives the cached token while it is still accepted, else issues a new one.</summary>
        public async Task<AuthenticationResult> AcquireTokenSilentAsync(string[] scopes, IUser user) => cache.Access(() => {
            if (!cache.tokens.TryGetValue(user.Identifier, out var token)) throw new InvalidOperationException("The account is not signed in.");
            return File.Exists(Registry) && File.ReadAllLines(Registry).Contains(token) ? new AuthenticationResult(user, token) : Issue(user.Identifier);
        });
        public IUser GetUser(string identifier) => cache.Access(() => identifier != null && cache.tokens.ContainsKey(identifier) ? new User(identifier) : null);

        private static string Registry => Path.Combine(Environment.GetEnvironmentVariable("ONEDRIVE_STANDIN_ROOT"), "tokens");
        private AuthenticationResult Issue(string account) {
            var token = Guid.NewGuid().ToString("N");
            File.AppendAllLines(Registry, new[] { token });
            cache.tokens[account] = token;
            cache.HasStateChanged = true;
            return new AuthenticationResult(new User(account), token);
        }
    }
}
