using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar {
    public class Office365CalendarService {
        private readonly Office365Authentication _authentication;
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

            var calendarsToFetch = targets.IsNullOrEmpty()
                ? calendars.Where(c => c.IsDefault).ToList()
                : calendars.Where(calendar => targets.Contains(calendar.Id)).ToList();

            foreach (var calendar in calendarsToFetch) {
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

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null) {
            await EnsureValidCredentials(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken)
                .ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems() {
            var calendarData = await GetCalendars().ConfigureAwait(false);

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

            if (_globCredentials.ValidUntilUtc < now + buffer) {
                if (_globCredentials.SerializedTokenCache == null) {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else {
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                if (timeline != null) {
                    SaveCredentials(timeline);
                }
            }
        }

        private void SaveCredentials(ExchangeCalendarTimeline timeline) {
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

            var saved = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = saved.Timestamp;
        }
    }
}
