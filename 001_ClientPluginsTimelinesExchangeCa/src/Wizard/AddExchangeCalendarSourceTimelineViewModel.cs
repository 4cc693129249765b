/*
 * Drives the wizard page that adds or edits an Exchange calendar timeline: it authenticates, lists
 * the account's calendars, and saves the chosen ones into the wizard state. OnViewLoaded prepares
 * edit mode and starts OnTestConnection, which refreshes the token and then calls LoadCalendars.
 * When the wizard asks to advance, CanMoveToNextPage hands MoveToNext to the UI dispatcher;
 * MoveToNext corrects the interval text and then calls SaveTimeline. The cancel token source is
 * shared between the running connection test and OnCancel. Credentials are read from the shared
 * Office365Credentials object, which the authentication step is expected to fill.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using OutlookConnectorPlugin.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// The only page of this wizard flow: GetNextPage returns null and IsLastPage is true, so
    /// saving happens when the wizard asks whether it may move on.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365Authentication authentication;
        private readonly Office365CalendarService office365CalendarService;
        /// <summary>
        /// Set only in OnViewLoaded when a timeline is being edited; it makes the token refresh run
        /// with shouldAuthenticate false.
        /// </summary>
        private bool isEditingExistingTimeline;
        /// <summary>
        /// Interval in whole minutes, held as text because it is bound to an input field.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Non-null only while OnTestConnection is running; OnCancel relies on that to tell whether
        /// a test is in progress.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;

        public DelegateCommand TestConnectionCommand { get; set; }

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                // Each setter raises PropertyChanged only on a real change. For Error and
                // CalendarList this is a reference comparison, so checking items inside the same
                // array raises no CalendarList notification.
                if (updateInterval == value) return;

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value) return;

                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) return;

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value) return;

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value) return;

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) return;

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) return;

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalendarService = office365CalendarService;
            Name = Translation.Current["exchangecalendartimeline"];
            Title = Translation.Current["exchangecalendartimeline"];
            // Matches the 15-minute fallback SaveTimeline uses for an empty field.
            UpdateInterval = "15";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(OnTestConnection)
            {
                CanExecute = true
            };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Edit mode: a null EditedTimeline means a new timeline is being added, and the
            // defaults from the constructor stay.
            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["updateexchangecalendartimeline"] : State.EditedTimeline.DisplayName;
                // Shown in minutes, as SaveTimeline reads UpdateInterval back, which keeps the
                // round trip consistent.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalMinutes.ToString(CultureInfo.InvariantCulture);
                // Throws InvalidCastException if the edited timeline is not an
                // ExchangeCalendarTimeline.
                var exchangeCalendarTimeline = (ExchangeCalendarTimeline) State.EditedTimeline;

                // Stored credentials are copied into the shared credentials object only when the
                // timeline holds an access token, so the silent refresh can reuse them.
                if (exchangeCalendarTimeline.AccessToken != null)
                    credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

                isEditingExistingTimeline = true;
                // OnTestConnection is async void and returns at its first await, so the next line
                // disables the button while the test is still running; a failed test re-enables it
                // through UpdateConnectionButton.
                OnTestConnection();
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// async void, so every exception must be caught here; nothing awaits this method.
        /// </summary>
        private async void OnTestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                cancelTokenSource = new CancellationTokenSource();
                // ConfigureAwait(false) lets the remaining code run on a worker thread, which is
                // why the catch block marshals UpdateConnectionButton to the dispatcher. The
                // cancel token reaches only this refresh call, not LoadCalendars.
                await authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: !isEditingExistingTimeline, cancelTokenSource.Token).ConfigureAwait(false);
                await LoadCalendars().ConfigureAwait(false);
                // Reached only when both the refresh and the calendar load succeed.
                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                Error = e;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(e);
                CalendarListVisible = false;
                Application.Current.Dispatcher.Invoke(UpdateConnectionButton);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a later OnCancel finds no running test.
                cancelTokenSource = null;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Runs on a worker thread, then UpdateNextButton blocks on the UI dispatcher, because
            // MoveToNext shows a message box and changes bound properties.
            return Task.Run(UpdateNextButton);
        }

        private async Task LoadCalendars()
        {
            // Null when adding a new timeline, which skips restoring the selection.
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            var calendars = await office365CalendarService.GetCalendarViewModelItems();
            CalendarList = calendars;

            // Restores the previous selection by matching Ids. For example, if the stored Ids are
            // "a" and "c" and the list holds "a", "b", "c", then "a" and "c" come back checked.
            if (timeline != null && timeline.SelectedCalendars is not null)
            {
                CalendarList.Each(x =>
                {
                    if (timeline.SelectedCalendars.Contains(x.Id))
                        x.IsChecked = true;
                });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// An edited timeline keeps its stored color; a new one gets the color built from RGB 255,
        /// 255, 255.
        /// </summary>
        private int GetColor()
        {
            if (State.EditedTimeline != null) 
                return ((ExchangeCalendarTimeline) State.EditedTimeline).Color;

            return ColorHelper.RgbValuesToColor(255, 255, 255);
        }

        private bool SaveTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // New timelines come from the factory with this plugin's timeline and source
                    // type names.
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                // An empty title falls back to the same translated default the constructor sets.
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["exchangecalendartimeline"] : Title;
                // Minutes. An empty field falls back to 15 minutes. Non-numeric text
                // makes int.Parse throw, which the catch below turns into Error and a false
                // return. MoveToNext normally replaces such text with "5" first.
                timeline.UpdateInterval = TimeSpan.FromMinutes(string.IsNullOrEmpty(UpdateInterval) ? 15 : int.Parse(UpdateInterval));
                // Expiry from the shared credentials, stored as an ISO 8601 string.
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("AccountId", out _);
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("RefreshToken", out _);
                // Token data is copied from the shared credentials, so it reflects the most recent
                // authentication.
                timeline.AccessToken = credentials.AccessToken;
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                timeline.Color = GetColor();

                // Each byte of the token cache is widened to an int, so byte 200 is stored as 200.
                if (credentials.SerializedTokenCache != null)
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(b => (int)b).ToArray();

                timeline.SourceAddress = string.Empty;
                // If no connection test ever succeeded, CalendarList is null and this line throws;
                // the catch below turns that into Error and a false return.
                var selectedCalendars = CalendarList.Where(item => item.IsChecked).ToArray();

                // With no calendar checked, the user sees a message box and the inline message,
                // and the wizard stays on this page.
                if (!selectedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current["exchangecalendaroptionserror"],
                        Translation.Current["exchangecalendaroptionsboxtitle"], MessageButtons.Ok);

                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = selectedCalendars.Select(x => x.Id).ToArray();

                // The same method covers both modes: new timelines are added to the wizard state
                // and edited ones updated.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
            }
            catch (Exception exception)
            {
                // Any failure marks authentication as failed and exposes the exception for the
                // error display.
                IsAuthSuccess = false;
                Error = exception;
                return false;
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        #region Overrides of WizardModel

        /// <summary>
        /// Does something only while a connection test is running: it cancels the token refresh and
        /// closes the wizard with a Cancel result. Otherwise this override does nothing.
        /// </summary>
        protected override void OnCancel()
        {
            // Read once, as the connection test's finally block may clear the field on a worker
            // thread.
            var source = cancelTokenSource;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        #endregion

        /// <summary>
        /// Returns bool only so it fits the Func&lt;bool&gt; overload of Dispatcher.Invoke.
        /// </summary>
        private bool UpdateConnectionButton()
        {
            TestConnectionCommand.CanExecute = true;

            return true;
        }

        private bool UpdateNextButton()
        {
            // Blocks the calling worker thread until MoveToNext has finished on the UI thread, and
            // passes on its result.
            return Application.Current.Dispatcher.Invoke(MoveToNext);
        }

        private bool MoveToNext()
        {
            // Replaces text that int.TryParse rejects with "5", for example "", "abc", "2.5" or a
            // value too large for an int. This keeps int.Parse in SaveTimeline from throwing.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out int updateInterval))
                UpdateInterval = "5";

            if (SaveTimeline())
                return true;

            // On failure the connection status is shown unless the no-calendars message is already
            // visible, so only one of the two messages appears.
            ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;

            return false;
        }
    }
}
