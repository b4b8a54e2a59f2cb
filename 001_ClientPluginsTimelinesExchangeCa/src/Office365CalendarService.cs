/*
 * Wraps Office 365 calendar reads (calendars, their items, and the time zone setting) behind a
 * check that renews the shared credentials when they are about to expire. Each public read first
 * runs that check, then calls the data access API with the access token taken from the shared
 * credentials object. When a timeline is passed and a renewal happens, the renewed token data is
 * copied onto the timeline and saved through the message client. The timestamp from that save is
 * then written back onto the timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;

        public Office365CalendarService(
            Office365Credentials credentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi
        )
        {
            _credentials = credentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }


        /// <summary>
        /// Yields one entry per selected calendar, each with its items between from and to. If the
        /// timeline lists calendar IDs, only fetched calendars with those IDs are used. IDs that
        /// match no fetched calendar are skipped, so selecting {"a","x"} when calendars a and b
        /// exist yields only a. With no timeline or an empty list, the default calendars are used
        /// instead.
        /// </summary>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
            DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
        {
            // The expiry check runs once, before enumeration starts, and is not repeated between
            // calendars.
            await ReAuthenticateIfNeeded(timeline).ConfigureAwait(false);
            var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
            var selectedCalendarIds = timeline?.SelectedCalendars;

            List<Office365CalendarData> selectedCalendars;
            if (!selectedCalendarIds.IsNullOrEmpty())
            {
                selectedCalendars = calendars
                    .Where(item => selectedCalendarIds!.Contains(item.Id))
                    .ToList();
            }
            else
            {
                selectedCalendars = calendars
                    .Where(item => item.IsDefault).ToList();
            }

            foreach (var calendarData in selectedCalendars)
            {
                // Each calendar's items are fully collected into an array before that calendar is
                // yielded. Calendars therefore arrive one at a time, but the items within a
                // calendar do not stream.
                var calendarItems = await GetCalendarItemsAsync(calendarData.Id, from, to)
                    .ToArrayAsync();

                yield return new CalendarWithItems(calendarData, calendarItems);
            }

            async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime itemsFrom, DateTime itemsTo)
            {
                await foreach (var calendarItem in _dataAccessApi
                                   .GetCalendarItemsForCalendar(_credentials.AccessToken, calendarId, itemsFrom, itemsTo)
                                   .ConfigureAwait(false))
                    yield return calendarItem;
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
        {
            await ReAuthenticateIfNeeded(timeline).ConfigureAwait(false);

            var calendars =
                await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);

            return calendars;
        }

        /// <summary>
        /// No timeline is passed here, so any token renewal is not saved to a timeline. Every item
        /// starts unchecked, and an empty calendar colour falls back to the default colour.
        /// </summary>
        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);
            return calendars
                .Select(item => new Office365CalendarViewModelItem {
                    Id = item.Id,
                    Name = item.Name,
                    IsChecked = false,
                    // Calculate color on client, color can be empty
                    CalendarColor = ClientColorHelper.FromArgb(
                        item.Color.IsNullOrEmpty()
                            ? Office365DefaultCalendarColor.Get()
                            : ColorHelper.ToArgb(item.Color))
                })
                .ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            await ReAuthenticateIfNeeded(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
        }

        private async Task ReAuthenticateIfNeeded(ExchangeCalendarTimeline? timeline,
            CancellationToken cancellationToken = default)
        {
            // Renews when the token expires within the next five minutes. For example, a token
            // valid until 12:03 checked at 12:00 gives 12:03 < 12:05, so it is renewed.
            if (_credentials.ValidUntilUtc <
                DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
            {
                // Cached token data allows a silent refresh; without it, full authentication is
                // run instead.
                if (_credentials.SerializedTokenCache != null)
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                else
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);

                // The timeline is only rewritten and saved when a renewal actually took place.
                if (timeline != null) 
                    UpdateTimelineWithCurrentAuthentication(timeline);
            }
        }

        private void UpdateTimelineWithCurrentAuthentication(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc =
                SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            // The token cache is stored on the timeline as one int per element.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache
                .Select(it => (int) it)
                .ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;
            // Blocks synchronously on the save. The returned timestamp is copied back so that the
            // in-memory timeline matches the saved one.
            var updatedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None)
                .Result;
            timeline.Timestamp = updatedTimeline.Timestamp;
        }
    }
}
