/*
 * Reads Google Calendar data for a timeline. It gets OAuth credentials through the authorization
 * broker and keeps the tokens in a file data store, filed under the timeline key. For each request
 * it builds a new CalendarService and hands the actual fetching to GoogleApiService. Color
 * definitions are fetched once, on the first events request, cached in CalendarColors, and passed
 * along with every later events request. Calendar list entries become list items that start out
 * checked and carry a brush made from the calendar's background color.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using GoogleColor = Google.Apis.Calendar.v3.Data.ColorDefinition;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly FileDataStore _fileDataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;

        /// <summary>
        /// Null until the first GetCalendarEvents call loads it; setting it back to null makes the
        /// next events request fetch the colors again.
        /// </summary>
        private IDictionary<string, GoogleColor> _calendarColors;
        public IDictionary<string, GoogleColor> CalendarColors
        {
            get => _calendarColors;
            set => _calendarColors = value;
        }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = "YOUR_CLIENT_SECRET";
            _clientId = "YOUR_CLIENT_ID";

            // With fullPath false, keyPath is treated as relative to the user's application data
            // folder.
            _fileDataStore = new FileDataStore(keyPath, false);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };
                string[] scopes = {
                    CalendarService.Scope.CalendarReadonly
                };

                // timelineKey is the user key for the stored tokens, so each timeline keeps its
                // own authorization; when no token is stored, the broker starts an interactive
                // browser sign-in.
                return await GoogleWebAuthorizationBroker
                    .AuthorizeAsync(
                        secrets,
                        scopes,
                        timelineKey,
                        cancellationToken,
                        _fileDataStore)
                    .ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException raised during authorization is reported as a configuration
                // problem with the client id and secret.
                throw new Exception("Must configure ClientId and ClientSecret");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            if (CalendarColors == null)
            {
                await UpdateColors(timelineKey);
            }

            // The credentials and the service are fetched again on every call; the file store
            // keeps this from prompting the user a second time.
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            var allCalendars = await GoogleApiService.GetCalendarListAsync(service);
            return allCalendars.Items.Select(ToCalendarListItem).ToArray();
        }

        private async Task UpdateColors(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(service);
        }

        private async Task<CalendarService> GetCalendarService(string timelineKey)
        {
            // CancellationToken.None means this authorization cannot be cancelled by callers of
            // these methods.
            var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);

            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = "ManicTime Google Calendar time source"
            });
        }

        /// <summary>
        /// Splits a packed ARGB integer into WPF color channels; for example 0xFF3366CC gives
        /// A=255, R=51, G=102 and B=204.
        /// </summary>
        private Color GetGoogleColor(int argb)
        {
            var color = System.Drawing.Color.FromArgb(argb);
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private GoogleCalendarListItem ToCalendarListItem(CalendarListEntry item)
        {
            // The calendar's background color string goes through ColorHelper to become an
            // integer, and then becomes a solid brush.
            return new GoogleCalendarListItem()
            {
                IsChecked = true,
                Summary = item.Summary,
                Id = item.Id,
                Description = item.Description,
                BackgroundColor = new SolidColorBrush(GetGoogleColor(ColorHelper.ToArgb(item.BackgroundColor)))
            };
        }
    }
}
