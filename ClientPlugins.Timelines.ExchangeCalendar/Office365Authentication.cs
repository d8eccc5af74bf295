/*
 * Obtains Microsoft Graph access tokens through MSAL public client applications and stores each
 * result, with the serialized MSAL token cache, in a shared Office365Credentials object.
 * RefreshTokenSilentlyAsync first copies the saved cache bytes into the serializedCache field. It
 * then either runs the interactive login, or builds a client whose cache callbacks read from and
 * write back to that field and tries a silent token request for the first cached account. Whenever
 * MSAL reports a cache change, the after-access callback reserializes the cache into the same
 * field, so the bytes passed to SetGlobalCredentials reflect the cache after the token call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Handles authentication for Office 365.
    /// </summary>
    public class Office365Authentication
    {
        private const string AAD_CLIENT_ID_3 = "YOUR_CLIENT_ID";
        private const string AAD_REDIRECT_URL = "YOUR_REDIRECT_URI";
        /// <summary>
        /// Format label saved next to the cache bytes; it matches the SerializeMsalV3 call in the
        /// after-access callback.
        /// </summary>
        private const string MsalV3 = "MsalV3";

        /// <summary>
        /// Shared object that both supplies the starting cache bytes and receives every new token
        /// result.
        /// </summary>
        private readonly Office365Credentials globalCredentials;
        /// <summary>
        /// Cache bytes shared by the MSAL callbacks and the calls that save credentials; null until
        /// loaded from the credentials or written after a cache change.
        /// </summary>
        private byte[] serializedCache;

        /// <summary>
        /// Creates an instance of the Office 365 authentication.
        /// </summary>
        /// <param name="globalCredentials">Credentials for the Office 365 authentication.</param>
        public Office365Authentication(Office365Credentials globalCredentials)
        {
            this.globalCredentials = globalCredentials;
        }

        /// <summary>
        /// Authenticate with MSAL3 (for Outlook 365)
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // create client app
            var client = PublicClientApplicationBuilder
                .Create(AAD_CLIENT_ID_3)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AAD_REDIRECT_URL)
                .Build();

            // enable token caches
            client.UserTokenCache.SetAfterAccess(TokenCacheSetAfterAccess);

            // request authentication
            var result = await client.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

            // save result
            globalCredentials.SetGlobalCredentials(result, serializedCache, MsalV3);
        }

        /// <summary>
        /// Silently refresh token.
        /// </summary>
        /// <param name="shouldAuthenticate">Should user login to get the token when needed.</param>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            // load cached data
            serializedCache = globalCredentials.SerializedTokenCache;

            // Only failures other than MsalUiRequiredException are logged and swallowed, leaving
            // the credentials unchanged; the interactive retry in the catch runs outside this try,
            // so an exception from it reaches the caller.
            try
            {
                // authenticate when requested
                if (shouldAuthenticate)
                {
                    // The interactive client registers only the after-access callback, so the
                    // bytes just loaded are not read into it; serializedCache is replaced only if
                    // the login changes the cache.
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                // create client app
                var client = PublicClientApplicationBuilder
                    .Create(AAD_CLIENT_ID_3)
                    .WithRedirectUri(AAD_REDIRECT_URL)
                    .Build();

                // enable access to token caches
                client.UserTokenCache.SetBeforeAccess(TokenCacheSetBeforeAccess);
                // MSAL calls the before-access callback ahead of each cache read and the
                // after-access callback when it is done, so the field round-trips through the
                // cache on each call below.
                client.UserTokenCache.SetAfterAccess(TokenCacheSetAfterAccess);

                // find the first account
                var accounts = await client.GetAccountsAsync().ConfigureAwait(false);

                // refresh access token
                var result = await client.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

                // save result
                globalCredentials.SetGlobalCredentials(result, serializedCache, MsalV3);
            }
            catch (Exception e)
            {
                if (e is MsalUiRequiredException)
                {
                    // show authentication again
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        /// <summary>
        /// Before access token cache.
        /// </summary>
        /// <param name="args">Arguments.</param>
        private void TokenCacheSetBeforeAccess(TokenCacheNotificationArgs args)
        {
            // load the cached tokens
            if (serializedCache != null)
            {
                try
                {
                    // MsalV3, the format this class writes, is tried first; passing false means
                    // the cache is not cleared before the bytes are loaded.
                    args.TokenCache.DeserializeMsalV3(serializedCache, false);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);

                    // Fallback for previous version of the token cache
                    try
                    {
                        // Bytes that are not valid MsalV3 data are retried as the older AdalV3
                        // format; if that also fails, both errors are logged and the cache keeps
                        // no loaded accounts.
                        args.TokenCache.DeserializeAdalV3(serializedCache);
                    }
                    catch (Exception adalException)
                    {
                        ApplicationLog.WriteError(adalException);
                    }
                }
            }
        }

        /// <summary>
        /// After access token cache.
        /// </summary>
        /// <param name="args">Arguments.</param>
        private void TokenCacheSetAfterAccess(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                // When nothing changed, the field keeps the bytes loaded earlier, so an unchanged
                // cache is passed on to SetGlobalCredentials as it was.
                serializedCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
