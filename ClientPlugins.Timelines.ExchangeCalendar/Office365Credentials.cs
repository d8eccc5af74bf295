/*
 * Holds the current Office 365 access token, its expiry, the account name and the serialized MSAL
 * token cache, which Office365Authentication reads before a refresh and replaces after each token
 * call. Values come either from an MSAL AuthenticationResult or from the values kept on an
 * ExchangeCalendarTimeline. All properties have private setters, so only the constructors and
 * these two methods change them.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Holds global data.
    /// </summary>
    public class Office365Credentials
    {
        /// <summary>
        /// Creates an instance of the global data.
        /// </summary>
        public Office365Credentials()
        {
        }

        /// <summary>
        /// Creates an instance of the global data.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email,
            byte[] serializedTokenCache)
        {
            // This constructor leaves SerializedTokenCacheFormat null.
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        /// <summary>
        /// Date the token is valid within UTC.
        /// </summary>
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        /// <summary>
        /// Access token for REST API.
        /// </summary>
        internal string AccessToken { get; private set; }

        /// <summary>
        /// Email for which the access token was obtained.
        /// </summary>
        internal string Email { get; private set; }

        /// <summary>
        /// Serialized token cache.
        /// </summary>
        internal byte[] SerializedTokenCache { get; private set; }

        /// <summary>
        /// Serialized token cache format.
        /// </summary>
        internal string SerializedTokenCacheFormat { get; private set; }


        /// <summary>
        /// Sets valid to value and time.
        /// </summary>
        /// <param name="authResult">Authentication result.</param>
        /// <param name="serializedTokenCache">Serialized token cache.</param>
        /// <param name="serializedTokenCacheFormat">Serialized token cache format.</param>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache,
            string serializedTokenCacheFormat)
        {
            // Converting to UTC gives a zero offset whatever the local zone; for example
            // 10:00+02:00 is stored as 08:00+00:00.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            // The signed-in account's Username becomes Email.
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Sets the credentials from the timeline options.
        /// </summary>
        /// <param name="timeline">Source timeline.</param>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Parse uses the current culture's date formats.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparseable string falls back to the earliest representable value, which is
                // earlier than any real expiry.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Rebuilds the cache bytes from the timeline's stored sequence, one element per byte,
            // each converted with a plain byte cast.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
