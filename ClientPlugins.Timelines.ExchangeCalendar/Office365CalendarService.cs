/*
 * Wraps DataAccessApi calls for Office 365 calendars so that each request is made with the access
 * token held in a shared credentials object. Every public fetch first runs EnsureValidCredentials.
 * When the credentials expire within ten minutes, it authenticates or refreshes them, and if a
 * timeline was passed it copies the new token state onto that timeline and saves it through
 * TimelinesMessageClient. Calendars are then listed, and their items are fetched per calendar,
 * mapped into flat events or turned into view-model items. GetCalendarEvents and SaveCredentials
 * block on tasks with .Result instead of awaiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    public class Office365CalendarService {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Every request reads AccessToken from this shared object at call time, after
        /// EnsureValidCredentials has run.
        /// </summary>
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi) {
            _globCredentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
            DateTime from,
            DateTime to,
            ExchangeCalendarTimeline timeline = null) {

            await EnsureValidCredentials(timeline).ConfigureAwait(false);

            var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken)
                .ConfigureAwait(false);

            var targets = timeline?.SelectedCalendars;

            // A null timeline or an empty selection falls back to the default calendars only.
            // Filtering walks the fetched calendars, so duplicate ids in the selection never yield
            // a calendar twice.
            var calendarsToFetch = targets.IsNullOrEmpty()
                ? calendars.Where(c => c.IsDefault).ToList()
                : calendars.Where(calendar => targets.Contains(calendar.Id)).ToList();

            foreach (var calendar in calendarsToFetch) {
                // All items of one calendar are buffered before it is yielded, so consumers
                // receive each calendar with its complete item set.
                var items = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();

                yield return new CalendarWithItems(calendar, items);
            }

            async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime itemsFrom, DateTime itemsTo) {
                await foreach (var item in _dataAccessApi
                                   .GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendarId, itemsFrom, itemsTo)
                                   .ConfigureAwait(false)) {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// The events of the account's calendar named like the source, in the range by their time, or by their last
        /// update when the loading date field says so.
        /// </summary>
        public IEnumerable<Office365CalendarEvent> GetCalendarEvents(
            TimeRange range,
            bool processRecurrences,
            CalendarSource source,
            bool isFetching,
            CalendarLoadingDateField loadingDateField,
            CancellationToken cancellationToken) {

            // Calendars are matched to the source by name, ignoring case, and the first match
            // wins. GetCalendars is called without a timeline, so a refresh here is not saved to
            // any timeline.
            var calendar = GetCalendars().Result.FirstOrDefault(c => string.Equals(c.Name, source.Name, StringComparison.OrdinalIgnoreCase));
            if (calendar == null) {
                return Enumerable.Empty<Office365CalendarEvent>();
            }

            // When loading by update time, items are fetched over the whole date span and then
            // filtered by LastModifiedDateTime, because the item query works on event time.
            var byUpdateTime = loadingDateField == CalendarLoadingDateField.EventUpdateTime;
            var items = _dataAccessApi
                .GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendar.Id, byUpdateTime ? DateTime.MinValue : range.From, byUpdateTime ? DateTime.MaxValue : range.To)
                .ToArrayAsync(cancellationToken).AsTask().Result;

            // The range check is inclusive at both ends. For example, with a range of 1–2 March,
            // an item modified on 1 March at 12:00 is kept whatever its start time. Categories
            // ["A","B"] become "A;B", and null categories become an empty string. Rrule is empty
            // unless recurrences are processed.
            return items
                .Where(item => !byUpdateTime || item.LastModifiedDateTime >= range.From && item.LastModifiedDateTime <= range.To)
                .Select(item => new Office365CalendarEvent {
                    StartTime = item.Start.ToDateTimeOffset(),
                    EndTime = item.End.ToDateTimeOffset(),
                    Subject = item.Subject,
                    Location = item.Location?.DisplayName,
                    Category = string.Join(";", item.Categories ?? new List<string>()),
                    LastUpdate = item.LastModifiedDateTime,
                    UniqueId = item.Id,
                    Rrule = processRecurrences ? item.Recurrence ?? "" : ""
                })
                .ToArray();
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null) {
            await EnsureValidCredentials(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken)
                .ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems() {
            var calendarData = await GetCalendars().ConfigureAwait(false);

            // Every item starts unchecked. A calendar without a color gets the default Office 365
            // color instead of a parsed one.
            return calendarData.Select(d => new Office365CalendarViewModelItem {
                Id = d.Id,
                Name = d.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(
                    d.Color.IsNullOrEmpty()
                        ? Office365DefaultCalendarColor.Get()
                        : ColorHelper.ToArgb(d.Color))
            }).ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null) {
            await EnsureValidCredentials(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken)
                .ConfigureAwait(false);
        }

        private async Task EnsureValidCredentials(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default) {
            var buffer = TimeSpan.FromMinutes(10);
            var now = DateTime.UtcNow;

            // Refresh happens ahead of expiry. For example, with ValidUntilUtc 12:05 and now
            // 11:58, 11:58 plus 10 minutes is 12:08, which is later than 12:05, so the token is
            // renewed.
            if (_globCredentials.ValidUntilUtc < now + buffer) {
                // Without a serialized token cache, full authentication is run. Otherwise a silent
                // refresh is attempted.
                if (_globCredentials.SerializedTokenCache == null) {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else {
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // Without a timeline, the renewed credentials stay only in the shared object and
                // are not persisted.
                if (timeline != null) {
                    SaveCredentials(timeline);
                }
            }
        }

        private void SaveCredentials(ExchangeCalendarTimeline timeline) {
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
            // Each byte of the token cache is widened to an int, one element per byte.
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

            // The save is awaited synchronously. Its returned Timestamp is copied back so that
            // later saves of the same timeline object carry the stored timestamp.
            var saved = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = saved.Timestamp;
        }
    }
}
