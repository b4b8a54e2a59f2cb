/*
 * Obtains Microsoft Graph access tokens through MSAL and passes each result, with the serialized
 * token cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync loads the last cache
 * bytes from those credentials. It then either signs in interactively, or builds a client that
 * restores the cache in a before-access callback and requests a token silently for the first
 * cached account. The after-access callback re-serializes the cache into the serializedTokenCache
 * field whenever MSAL reports a change, so that field must be loaded before a token call and read
 * after it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials globalCredentials;
        /// <summary>
        /// Cache bytes shared by both callbacks: loaded from the credentials before a refresh,
        /// replaced after any cache change, then handed back to the credentials.
        /// </summary>
        private byte[] serializedTokenCache;
        private const string SerializedTokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // Accepts both work or school accounts and personal Microsoft accounts. No
            // before-access hook is set, so the new token's cache is captured by the after-access
            // callback before SetGlobalCredentials reads the field.
            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            app.UserTokenCache.SetAfterAccess(TokenCacheAfterAccess);
            var authResult = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            globalCredentials.SetGlobalCredentials(authResult, serializedTokenCache, SerializedTokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Must come first, because the before-access callback deserializes whatever this
                // field holds.
                serializedTokenCache = globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();
                app.UserTokenCache.SetBeforeAccess(TokenCacheBeforeAccess);
                // FirstOrDefault yields the first cached account, or null when the cache holds
                // none.
                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
                // Registered only after GetAccountsAsync, so the account lookup cannot overwrite
                // the field.
                app.UserTokenCache.SetAfterAccess(TokenCacheAfterAccess);
                var authResult = await app.AcquireTokenSilent(
                        AuthenticationConstants.GraphScopes, 
                        accounts.FirstOrDefault()
                    )
                    .ExecuteAsync();

                globalCredentials.SetGlobalCredentials(authResult, serializedTokenCache, SerializedTokenCacheFormat);
            }
            catch (Exception e)
            {
                // A silent request that needs user interaction falls back to interactive sign-in;
                // any other error is logged and rethrown.
                if (e is MsalUiRequiredException)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                ApplicationLog.WriteError(e);
                throw;
            }
        }

        private void TokenCacheBeforeAccess(TokenCacheNotificationArgs args)
        {
            if (serializedTokenCache == null)
            {
                return;
            }

            try
            {
                // Passing false merges into the existing cache contents instead of clearing them
                // first.
                args.TokenCache.DeserializeMsalV3(serializedTokenCache, false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                try
                {
                    // If both formats fail, the errors are only logged, so the refresh goes on
                    // with an empty cache.
                    args.TokenCache.DeserializeAdalV3(serializedTokenCache); // supporting old token cache data
                }
                catch (Exception f)
                {
                    ApplicationLog.WriteError(f);
                }
            }
        }

        private void TokenCacheAfterAccess(TokenCacheNotificationArgs args)
        {
            // Reads that changed nothing leave the field holding its last bytes.
            if (!args.HasStateChanged)
            {
                return;
            }

            serializedTokenCache = args.TokenCache.SerializeMsalV3();
        }
    }
}
