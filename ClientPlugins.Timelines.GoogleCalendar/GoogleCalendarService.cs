/*
 * Reads a user's calendars and events through the Google Calendar API, authorizing each request
 * with OAuth tokens that are cached on disk for each timeline key. Every public call builds a new
 * CalendarService through GetCalendarService, which runs the authorization broker with a read-only
 * calendar scope. Because tokens are stored under the timeline key, repeat calls reuse the saved
 * token instead of prompting again. Event queries load the color palette once into CalendarColors
 * before fetching. The calendar list is mapped into unchecked items, each with a brush built from
 * its entry's color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using System.Drawing;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// All authorizations share this store, so tokens persist between calls; the true argument
        /// makes FileDataStore treat keyPath as a full folder path.
        /// </summary>
        private readonly FileDataStore dataStore;
        private readonly string clientSecret;
        private readonly string clientId;

        /// <summary>
        /// Stays null until the first event query fills it through SetColors; setting it back to
        /// null makes the next query reload the palette.
        /// </summary>
        public IDictionary<string, ColorDefinition>? CalendarColors { get; set; }

        public GoogleCalendarService(string keyPath)
        {
            // The client credentials are decoded once here and reused for every authorization.
            clientSecret = Base64Helper.FromBase64("U2BtHQ8xKJrCCDhug7KtoRNrrZMiG8OhjI4=");
            clientId = Base64Helper.FromBase64("MzQ4MTE2MTU5Mzg1LWVpbm06cmU4ZzVkYTd1/jFkNTJpcXZlYmwxN25ubGJqY282LmFwcHMuZ29vZ2xldXNlcmNvbnRlbnQuY29t");
            dataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// The timelineKey is the user key in the data store, so each timeline keeps its own token;
        /// when none is stored, the broker asks the user for consent.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret
                };

                var scopes = new[] {
                    CalendarService.Scope.CalendarReadonly
                };

                return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                     clientSecrets,
                     scopes,
                     timelineKey,
                     taskCancellationToken: cancellationToken,
                     dataStore: dataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the broker becomes a plain Exception with a fixed
                // decoded message, and the original exception is not attached.
                throw new Exception(Base64Helper.FromBase64("R29vZ2xlIEFQSSBoYXMgcmVuYW1lZCBhbmQgdXBkYXRlZCBhIG51bWJlciBvZiBpdHMgQVBJcy4gTm9ybWFsbHksIHRoZSB1cGRhdGVk!IEFQSXMgYXV0b21hdGljYWxseSBhcHBseS4gU2V0dGluZ3MsIHN1Y2ggYXMgYXVkaWVuY2UsIHNjb3BlcywgYW5k!IGF1dGhvcml6ZWQgZG9tYWlucyBhcmUgbm90IGFmZmVjdGVkIGJ5IHRoaXMgdHJhbnNpdGlvbi4={"));
            }
        }

        private async Task SetColors(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(service);
        }

        public async Task<CalendarEventGroup?[]?> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are fetched only on the first event query; later queries reuse the cached
            // dictionary.
            if (CalendarColors == null)
            {
                await SetColors(timelineKey);
            }
            // A second service is built here, so one event query with an empty cache runs
            // authorization twice.
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem?[]> GetCalendarList(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            CalendarList calendarListInfos = await GoogleApiService.GetCalendarListAsync(service);
            return calendarListInfos.Items.Select(ConvertToGoogleCalendarListItem).ToArray();

        }

        private async Task<CalendarService> GetCalendarService(string timelineKey)
        {
            // CancellationToken.None means authorization started from here cannot be cancelled.
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer()
            { HttpClientInitializer = credential, ApplicationName = Base64Helper.FromBase64("R26dL5cyPTzXO3IpmXRdYPgiv4jmXIDSiG6ahJInbyc1YPBtu37=") });
        }

        /// <summary>
        /// Every converted entry starts unchecked, whatever its state in the calendar.
        /// </summary>
        private GoogleCalendarListItem ConvertToGoogleCalendarListItem(CalendarListEntry entry)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = entry.Summary,
                Id = entry.Id,
                Description = entry.Description,
                BackgroundColor = new SolidColorBrush(ConvertColor(ColorHelper.ToArgb(entry.BackgroundColor))),
            };
        }

        /// <summary>
        /// Splits a packed ARGB int into its channels; for example, 0xFF336699 gives A=255, R=0x33,
        /// G=0x66 and B=0x99, so alpha is carried over and not forced opaque.
        /// </summary>
        private System.Windows.Media.Color ConvertColor(int rgb)
        {
            System.Drawing.Color color = System.Drawing.Color.FromArgb(rgb);
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

    }
}
