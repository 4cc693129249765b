/*
 * Reads calendars, their events and the time-zone setting of an Office 365 account through a
 * data-access API, and turns events into appointments. Each public entry point first runs
 * UpdateAccessToken, which renews the shared credentials when they are near expiry. When a
 * timeline is passed in, it also copies the credentials onto that timeline and saves it. Calendar
 * selection comes from the timeline's SelectedCalendars; without a selection, only default
 * calendars are read. ProcessActiveSyncData can instead read items from the legacy Exchange
 * service when a user name is supplied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.ApiClients;
using ManicTime.Office365Calendar.Models;
using OutlookConnectorPlugin.Wizard;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Credentials shared by all methods; every data call reads its AccessToken after
        /// UpdateAccessToken has run.
        /// </summary>
        private readonly Office365Credentials globCredentials;
        
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly ManicTime.Office365Calendar.DataAccessApi dataAccessApi;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            ManicTime.Office365Calendar.DataAccessApi dataAccessApi)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
        }

        /// <summary>
        /// Lists all calendars once, filters them, then yields each chosen calendar together with
        /// all of its items between from and to.
        /// </summary>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
        {
            await UpdateAccessToken(timeline).ConfigureAwait(false);

            var calendars = await dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);

            var selectedCalendars = timeline?.SelectedCalendars;
            // For example, a selection of ["a","b"] against calendars a and c keeps only a, and
            // unknown ids are dropped. A null timeline or an empty selection falls back to
            // calendars flagged IsDefault, which may be none.
            var selectedCalendarIds = selectedCalendars.IsNullOrEmpty() == false
                ? calendars.Where(i => selectedCalendars.Contains(i.Id)).ToList()
                : calendars.Where(x => x.IsDefault).ToList();
            
            foreach (var calendar in selectedCalendarIds)
            {
                // Buffers the calendar's full item range before yielding it, so a consumer
                // receives complete item sets, one calendar at a time.
                var allItems = await EnumerateItemsAsync(calendar.Id, from, to).ToArrayAsync();
                yield return new CalendarWithItems(calendar, allItems);
            }

            // Forwards each item from the API's async stream, with awaits set not to resume on the
            // captured context.
            async IAsyncEnumerable<CalendarItem> EnumerateItemsAsync(string calendarId, DateTime start, DateTime end)
            {
                await foreach (var item in dataAccessApi.GetCalendarItemsForCalendar(globCredentials.AccessToken, calendarId, start, end).ConfigureAwait(false))
                    yield return item;
            }
        }
        
        /// <summary>
        /// The events of the last olderThanDays days up to now, one appointment each: through the
        /// legacy Exchange service when a user name is given, else from the selected calendars of
        /// the signed-in account.
        /// </summary>
        public IEnumerable<Appointment> ProcessActiveSyncData(string calendarName, string username, string password, IPE ipe, int olderThanDays)
        {
            var to = DateTime.Now;
            var from = to.AddDays(-olderThanDays);
            if (!string.IsNullOrEmpty(username))
            {
                // The password is unprotected through ipe only for this call. Legacy items take
                // their location as given and their first category, or null when there is none.
                return ExchangeCalendarService.GetCalendarItems(username, ipe.Unprotect(password), from, to)
                    .Select(item => new Appointment(item.Subject, item.Start.ToLocalTime(), item.End.ToLocalTime(), item.Location, calendarName,
                        item.Categories?.FirstOrDefault()))
                    .ToList();
            }

            // No timeline is passed here, so the renewed credentials are not saved to one. The
            // sync method waits on the async stream through Result. The calendar name comes from
            // each calendar's data, not from calendarName.
            return GetSelectedCalendarsWithItems(from, to).ToArrayAsync().Result
                .SelectMany(calendar => calendar.Items.Select(item => new Appointment(item.Subject,
                    CalendarItemService.ToTimeZone(item.Start, TimeZoneInfo.Local), CalendarItemService.ToTimeZone(item.End, TimeZoneInfo.Local),
                    item.Location?.DisplayName, calendar.CalendarData.Name, item.Categories?.FirstOrDefault())))
                .ToList();
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
        {
            await UpdateAccessToken(timeline).ConfigureAwait(false);

            return await dataAccessApi.GetCalendars(globCredentials.AccessToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Builds one unchecked item per account calendar; no timeline is passed, so nothing is
        /// saved.
        /// </summary>
        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);

            return calendars.Select(CalendarViewModelItemSelector).ToArray();
        }

        private static Office365CalendarViewModelItem CalendarViewModelItemSelector(Office365CalendarData calendar)
        {
            return new Office365CalendarViewModelItem
            {
                Id = calendar.Id,
                Name = calendar.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(calendar.Color.IsNullOrEmpty()
                    ? Office365DefaultCalendarColor.Get()
                    : ColorHelper.ToArgb(calendar.Color))
            };
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            await UpdateAccessToken(timeline).ConfigureAwait(false);

            return await dataAccessApi.GetCalendarTimeZoneSetting(globCredentials.AccessToken).ConfigureAwait(false);
        }
        
        private async Task UpdateAccessToken(ExchangeCalendarTimeline? timeline = null, CancellationToken cancellationToken = default)
        {
            // Renews when the token expires within five minutes. For example, ValidUntilUtc of
            // 10:03 at 10:00 gives 10:05 > 10:03, so it renews. The else binds to the inner if:
            // with no token cache it runs full authentication, otherwise a silent refresh.
            if (globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(5))
                if (globCredentials.SerializedTokenCache is null)
                    await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                else
                    await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

            // This runs whether or not a renewal happened, so every call given a timeline saves
            // it.
            if (timeline != null) UpdateGlobCredentialsToTimeline(timeline);
        }
        
        private void UpdateGlobCredentialsToTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = globCredentials.ValidUntilUtc.FormatIso8601();
            // The token cache is stored on the timeline as an int array, one int per byte; no cache
            // stores none.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache?.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
            
            // Waits synchronously for the save, then copies the returned Timestamp onto the local
            // timeline instance.
            var t = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = t.Timestamp;
        }
    }
}
