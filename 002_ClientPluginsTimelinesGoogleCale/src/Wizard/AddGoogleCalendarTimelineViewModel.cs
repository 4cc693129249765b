/*
 * Runs the only page of a wizard that adds or edits a Google Calendar timeline: it signs the user
 * in through GoogleCalendarService, loads the calendar list, and turns the checked calendars into
 * a timeline stored in the wizard state. For a new timeline, the Authorize command gets a
 * credential under a random per-instance user id and then loads the list for that id. For an
 * existing timeline, the list loads when the view loads, using the timeline's key, and the
 * calendars it already shows are pre-checked. Moving on runs HandleCompleteInUi on the UI
 * dispatcher, which builds or updates the timeline. The credential and cancellation source are
 * shared by the sign-in flow, the completion check and cancel.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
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
using Google.Apis.Auth.OAuth2;
using ClientPlugins.GoogleCalendar.Core;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// A new id is made for each view model; a new timeline stores it as its TimelineKey, so a
        /// later edit loads calendars under the same key.
        /// </summary>
        private readonly string userId = Guid.NewGuid().ToString();

        private DelegateCommand authorizeCommand;
        private string title;
        private bool connectionStatusVisible;
        private Exception error;
        private GoogleCalendarListItem[] calendarList;
        private bool calendarListVisible;
        private string connectionErrorHelpTopic;
        private UserCredential credential;
        private CancellationTokenSource cancellationSource;

        public DelegateCommand AuthorizeCommand
        {
            get => authorizeCommand;
            private set => authorizeCommand = value;
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;
                connectionStatusVisible = value;
                // On change, only the two message-visibility names are raised, so bindings to
                // those names refresh together.
                OnPropertyChanged("InfoMessageVisible");
                OnPropertyChanged("ErrorMessageVisible");
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;
                error = value;
                // Each new exception is shown to the user at once, and ConnectionSuccessful is
                // re-evaluated; assigning the same exception again is ignored.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(nameof(ConnectionSuccessful));
            }
        }

        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        /// <summary>
        /// True for an existing timeline or after a credential was obtained, as long as no error is
        /// set; for example, a new timeline before sign-in gives false.
        /// </summary>
        public bool ConnectionSuccessful =>
            (State.EditedTimeline != null || credential != null) && Error == null;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory,
            GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;
            Name = Translation.Current[Keys.AddGoogleCalendarTimeline.TitleGoogle];
            Title = Translation.Current[Keys.AddGoogleCalendarTimeline.TitleGoogle];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            AuthorizeCommand = new DelegateCommand(HandleAuthorize);
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            
            // Signing in is only offered for new timelines; an edited timeline already has a key
            // to load its calendars with.
            bool canExecute = State.EditedTimeline == null;
            if (!canExecute)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current[Keys.AddGoogleCalendarTimeline.TitleGoogle]
                    : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarListAsync();
                }
                catch (Exception e)
                {
                    // A failed list load is shown, as after signing in.
                    Error = e;
                }
            }
            AuthorizeCommand.CanExecute = canExecute;
        }

        private async void HandleAuthorize()
        {
            try
            {
                IsRefreshing = true;
                ShowCancelButton = true;
                // The source is kept in a field so OnCancel can abort a pending credential
                // request.
                cancellationSource = new CancellationTokenSource();
                await AuthorizeAndLoadCalendarAsync(cancellationSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                // A cancelled sign-in leaves the credential and Error untouched, but any other
                // failure clears the credential so completion refuses to create a timeline.
                credential = null;
                Error = e;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                cancellationSource = null;
            }

            try
            {
                // The list load runs after success, cancel or failure alike, and its own failures
                // are also routed to Error.
                await LoadCalendarListAsync();
            }
            catch (Exception e)
            {
                Error = e;
            }

            OnPropertyChanged("AuthorizationButtonText");

            ConnectionStatusVisible = true;
        }

        private async Task<bool> AuthorizeAndLoadCalendarAsync(CancellationToken cancellationToken)
        {
            // The credential is kept in the field that ConnectionSuccessful and HandleCompleteInUi
            // read.
            credential = await googleCalendarService.GetCredentialsAsync(userId, cancellationToken);

            return credential != null;
        }

        private async Task LoadCalendarListAsync()
        {
            // A new timeline loads under userId; an existing one loads under its TimelineKey,
            // which for timelines made here is the id used when they were created.
            var editedTimeline = (GoogleCalendarTimeline) State.EditedTimeline;
            if (editedTimeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(userId);
            }
            else
            {
                CalendarList = await googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);
                // Pre-check saved choices: with CalendarsToShow of a and c and a list of a, b, c,
                // items a and c start checked.
                if (editedTimeline.CalendarsToShow != null)
                    CalendarList.Each(item =>
                    {
                        if (editedTimeline.CalendarsToShow.Contains(item.Id))
                            item.IsChecked = true;
                    });
            }

            CalendarListVisible = true;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The work is started on the thread pool but marshalled synchronously back to the
            // dispatcher, so the completion logic that sets bound properties runs on the UI
            // thread.
            return await Task.Factory.StartNew(
                () => Application.Current.Dispatcher.Invoke(() => HandleCompleteInUi()));
        }

        private bool HandleCompleteInUi()
        {
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // Without a credential a new timeline can't be built, so the page stays open with
                // no added error.
                if (credential == null)
                    return false;
                timeline = (GoogleCalendarTimeline) timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                // Storing userId as the key lets later edits fetch the calendar list for this
                // sign-in.
                timeline.TimelineKey = userId;
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (GoogleCalendarTimeline) State.EditedTimeline;
            }
            timeline.DisplayName = string.IsNullOrEmpty(Title)
                                       ? Translation.Current[Keys.AddGoogleCalendarTimeline.DefaultName]
                                       : Title;
            // The refresh interval is set to five minutes for both new and edited timelines.
            timeline.UpdateInterval = TimeSpan.FromMinutes(5);

            var selectedItems =
                CalendarList.Where(u => u.IsChecked).ToArray();
            // If no calendar is checked, an error is shown, the status area is made visible again
            // and the wizard stays on this page.
            if (!ArrayExtensions.Any(selectedItems))
            {
                Error = new ArgumentException(Translation.Current[Keys.AddGoogleCalendarTimeline.NoCalendarsSelected]);
                ConnectionStatusVisible = true;
                return false;
            }

            timeline.CalendarsToShow =
                selectedItems
                    .Select(u => u.Id)
                    .ToArray();
            // A new timeline is added to the wizard state, while an edited one is updated in
            // place.
            if (State.EditedTimeline == null )
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // This is the only page, so there is nothing after it.
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancel only acts while a sign-in is pending: it aborts the credential request,
            // disposes the source and asks the host to close; HandleAuthorize's finally block then
            // clears the field.
            if (cancellationSource != null)
            {
                cancellationSource.Cancel();
                cancellationSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
