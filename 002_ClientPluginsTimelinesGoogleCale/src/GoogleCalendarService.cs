/*
 * Reads a user's Google Calendar data with read-only OAuth access, keyed by a timeline key. Each
 * public call gets credentials through GoogleWebAuthorizationBroker, with tokens kept in a file
 * data store under the given path. It then builds a CalendarService, passes it to GoogleApiService
 * and disposes it when the call ends. Calendar colors are fetched on the first event request and
 * cached in CalendarColors for later calls. Calendar list entries become list items with WPF
 * brushes.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Json;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// Holds OAuth tokens per user key, so later authorizations with the same key can reuse a
        /// stored token instead of prompting again.
        /// </summary>
        readonly FileDataStore fileDataStore;
        readonly string _clientSecret;
        readonly string _clientId;
        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = "YOUR_CLIENT_SECRET";                      // For OAuth 2.0
            _clientId = "YOUR_CLIENT_ID.apps.googleusercontent.com"; // For OAuth 2.0

            // Passing true treats keyPath as a full folder path rather than one relative to the
            // application data folder.
            fileDataStore = new FileDataStore(keyPath, true);
        }
        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // Only read access to calendars is requested, so stored tokens cannot change calendar
            // data.
            string[] scopes = { CalendarService.Scope.CalendarReadonly };
            try
            {
                var secret = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                // timelineKey is the user name under which the token is stored, so each timeline
                // keeps its own authorization.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(secret, scopes, timelineKey, cancellationToken, fileDataStore, null).ConfigureAwait(false);
            }
            catch (System.ArgumentException)
            {
                // An ArgumentException from authorization is replaced by a general Exception
                // asking for an API key, and the original exception is not kept.
                throw new Exception("Please provide Google API secret key. For details see http://support.example/requirements/google-api-key");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are loaded only while the property is null, so a value already set is reused.
            if (this.CalendarColors == null)
                await this.SetCalendarColors(timelineKey);

            using var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);

            return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, this.CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            var calendars = await GoogleApiService.GetCalendarListAsync(calendarService);

            // Every mapped calendar starts unchecked.
            return calendars.Items.Select(FromCalendarListEntry).ToArray();
        }

        private GoogleCalendarListItem FromCalendarListEntry(CalendarListEntry entry)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = entry.Summary,
                Id = entry.Id,
                Description = entry.Description,
                BackgroundColor = new SolidColorBrush(ToColor(ColorHelper.ToArgb(entry.BackgroundColor)))
            };
        }

        private async Task SetCalendarColors(string timelineKey)
        {
            using var calendarService = await this.GetCalendarServiceAsync(timelineKey).ConfigureAwait(false);
            this.CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }

        private System.Windows.Media.Color ToColor(int argb)
        {
            // The packed ARGB int is split into channels, so 0xFF336699 gives A=255, R=0x33,
            // G=0x66, B=0x99, which are copied into a WPF Color.
            var c = System.Drawing.Color.FromArgb(argb);
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private async Task<CalendarService> GetCalendarServiceAsync(string timelineKey)
        {
            // CancellationToken.None means a caller cannot cancel authorization started through
            // this path.
            var credentials = await this.GetCredentialsAsync(timelineKey, CancellationToken.None);

            // A new service is built on every call, each one going through the credential lookup
            // again; the caller disposes it.
            return new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credentials,
                ApplicationName = "ManicTime.GoogleCalendar"
            });
        }
    }
}
