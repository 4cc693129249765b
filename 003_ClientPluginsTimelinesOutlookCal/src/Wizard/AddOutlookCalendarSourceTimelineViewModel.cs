/*
 * Backs a wizard page where the user picks Outlook calendar folders, a title, an update interval
 * in seconds and whether to use categories for an Outlook calendar timeline. When the view loads,
 * it wraps each folder returned by OutlookCalendarImporter in an item and, when editing, re-checks
 * the folders the edited timeline already holds. On Next, CanMoveToNextPage runs
 * CheckForUpdateInterval on the UI dispatcher. That method normalises the interval and calls
 * CheckConnection, which fills in the timeline, runs a trial import of the current day and only
 * then adds or updates the timeline in the wizard state. This is always the final page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel
    : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// Kept as text for binding and parsed into whole seconds when the timeline is built.
    /// </summary>
    private string _updateInterval;
    private string _title;
    private List<OutlookCalendarModelItem> _outlookCalendars;
    private bool _connectionStatusVisible;
    private Exception _error;
    private bool _useCategories;

    public string UpdateInterval
    {
        get => _updateInterval;
        set
        {
            if (_updateInterval == value)
            {
                return;
            }

            _updateInterval = value;
            OnPropertyChanged("UpdateInterval");
        }
    }

    public string Title
    {
        get => _title;
        set
        {
            if (_title == value)
            {
                return;
            }

            _title = value;
            OnPropertyChanged("Title");
        }
    }

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => _outlookCalendars;
        set
        {
            if (_outlookCalendars == value)
            {
                return;
            }

            _outlookCalendars = value;
            OnPropertyChanged("OutlookCalendars");
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value)
            {
                return;
            }

            _connectionStatusVisible = value;
            OnPropertyChanged("ConnectionStatusVisible");
        }
    }

    public Exception Error
    {
        get => _error;
        set
        {
            if (_error == value)
            {
                return;
            }

            _error = value;
            OnPropertyChanged("Error");
        }
    }

    /// <summary>
    /// Computed without its own notification, so OnViewLoaded raises the change by hand once the
    /// list is filled.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            if (_useCategories == value)
            {
                return;
            }
            
            _useCategories = value;
            OnPropertyChanged("UseCategories");
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        
        Name = Translation.Current["Outlook Calendar"];
        Title = Translation.Current["Outlook Calendar"];
        // Default of 300 seconds (five minutes), matching the fallback used in CheckConnection and
        // CheckForUpdateInterval.
        UpdateInterval = "300";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            var outlookFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = outlookFolders
                .Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder
                })
                .ToList();
        }
        catch (Exception ex)
        {
            // If the folders can't be read, the error is shown and the wizard closes as cancelled;
            // the return keeps the code below from touching a null OutlookCalendars.
            ViewHelper.ShowError(WindowHost, ex);
            OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        // With only one folder there is nothing to choose, so it is pre-selected.
        if (OutlookCalendars.Count == 1)
        {
            OutlookCalendars[0].IsChecked = true;
        }

        if (State.EditedTimeline != null)
        {
            // Matches folders to the edited timeline's calendars by folder id, so folders saved
            // before stay selected.
            OutlookCalendars
                .Where(c => ((OutlookCalendarTimeline) State.EditedTimeline).OutlookCalendars
                    .Any(cal => cal.OutlookCalendarId == c.OutlookCalendarFolder.Id))
                .Each(c => c.IsChecked = true);
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current["Outlook Calendar"]
                : State.EditedTimeline.DisplayName;
            // For example, a stored interval of 300 seconds shows as "300".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            UseCategories = ((OutlookCalendarTimeline) State.EditedTimeline).UseCategories;
        }

        OnPropertyChanged("MultipleCalendars");
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The checks read and set bound properties, so they are marshalled onto the UI thread, and
        // Task.Run makes the result awaitable.
        return Task.Run(() => Application.Current.Dispatcher.Invoke(CheckForUpdateInterval));
    }

    /// <summary>
    /// Keeps the colour already stored for a calendar when editing, and otherwise gives it RGB(70,
    /// 217, 194). More than one entry with the same id makes SingleOrDefault throw, which
    /// CheckConnection stores in Error.
    /// </summary>
    private int GetCalendarColor(string id)
    {
        if (State.EditedTimeline != null)
        {
            var cal = ((OutlookCalendarTimeline) State.EditedTimeline).OutlookCalendars.SingleOrDefault(c => c.OutlookCalendarId == id);
            if (cal != null)
            {
                return cal.Color;
            }
        }
        return ColorHelper.RgbValuesToColor(70, 217, 194);
    }
    
    private bool CheckConnection()
    {
        try
        {
            // Only checked folders become calendars on the timeline.
            var selectedCals = OutlookCalendars
                .Where(c => c.IsChecked)
                .Select(c => new OutlookCalendar
                    {
                        Name = c.OutlookCalendarFolder.Name,
                        OutlookCalendarId = c.OutlookCalendarFolder.Id,
                        Color = GetCalendarColor(c.OutlookCalendarFolder.Id)
                    })
                .ToList();

            // No selection fails without setting Error, so only the connection status is shown.
            if (selectedCals.Count == 0)
            {
                return false;
            }

            OutlookCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline comes from the factory. When editing, the state's own instance is
                // changed in place.
                timeline = (OutlookCalendarTimeline) _timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
                timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            }
            else
            {
                timeline = (OutlookCalendarTimeline) State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title)
                ? Title
                : Translation.Current["Outlook Calendar"];
            // int.Parse is reached only after CheckForUpdateInterval has replaced empty or
            // non-numeric text with "300".
            timeline.UpdateInterval =
                TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                    ? 300
                    : int.Parse(UpdateInterval));
            timeline.OutlookCalendars = selectedCals;
            timeline.UseCategories = UseCategories;
            timeline.SourceAddress = string.Empty;

            // Trial import of today from midnight to the next midnight. For example, at 14:30 the
            // range covers that whole day. The events it returns are not kept here, so it acts as
            // a connection test, and any exception from it ends in the catch below.
            OutlookCalendarImporter.GetEvents(
                selectedCals,
                UseCategories,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                Clock.Now().Date,
                Clock.Now().AddDays(1).Date,
                _globalAppSettings.GetSnapshot(null, false).GetDayStartShift());

            // The timeline reaches the wizard state only after the import succeeds.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }
        }
        catch (Exception ex)
        {
            // The exception is exposed for the view, and the page stays put.
            Error = ex;
            return false;
        }

        return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // No page follows, which matches IsLastPage.
        return null;
    }

    public override bool IsLastPage => true;
    
    private bool CheckForUpdateInterval()
    {
        // Empty or non-integer input such as "abc" is reset to "300" before the connection check.
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
        {
            UpdateInterval = "300";
        }
        if (!CheckConnection())
        {
            // Makes the connection status visible so the failure shows on the page, and returning
            // false keeps the wizard on it.
            ConnectionStatusVisible = true;
            return false;
        }

        return true;
    }
}
