/*
 * Loads Office 365 calendar appointments for a set of timelines into day-view results and reports
 * them through a callback instead of returning them. All the work runs inside a single delegate
 * handed to ThreadHelper.QueueUserWorkItem. For each timeline it fetches appointments by the
 * timeline's name and wraps each one in a Group holding one Activity flagged as a continuation.
 * Unlike the activity fetcher, it adds no start/end note and does not sort. Any exception stops
 * the whole load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly Office365Credentials _credentials;
		private readonly Office365CalendarService _office365CalendarService;
		private readonly IPE _iIpe;
		private readonly GlobalAppSettings _globalAppSettings;
		public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE iIpe, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_credentials = credentials;
			_office365CalendarService = office365CalendarService;
			_iIpe = iIpe;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Results reach the caller only through onLoadComplete, which is called once with either a
		/// full results dictionary and a null exception, or null results for every timeline plus
		/// the exception. The local-time range and the timestamp values in the dictionary are not
		/// used for the fetch.
		/// </summary>
		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
			try
			{
				var results = new Dictionary<Timeline, DayViewLoadResult>();
				// The keys are copied into a list first, so the same timeline order drives both
				// the fetch loop and the final dictionary.
				var timelines = timelinesWithTimestamps.Keys.Select(a => a).ToList();
				foreach (var timeline in timelines)
				{
					var activities = new List<Finkit.ManicTime.Plugins.Activities.Activity>();

					// Each timeline makes its own service call with the same credentials and day
					// count. For example, three timelines mean three fetches in sequence.
					var olderThanDays = _globalAppSettings.CalendarEventFetchDurationInDays;
					var appointments = _office365CalendarService.ProcessActiveSyncData(timeline.Name, _credentials.Username, _credentials.Password,_iIpe, olderThanDays).ToList();
					
						foreach (var appointment in appointments)
						{
							Finkit.ManicTime.Plugins.Groups.Group groupNode = null;
							Finkit.ManicTime.Plugins.Activities.Activity activity = null;

							Func<Finkit.ManicTime.Plugins.Groups.Group> createGroupNode = () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline);
							Func<Finkit.ManicTime.Plugins.Activities.Activity> createActivityNode = () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timeline);
				
                            // An appointment's own NodeName is used when present; otherwise both
                            // the group and the activity take the timeline's name.
                            if (appointment.NodeName != null)
							{
									groupNode = createGroupNode();
									groupNode.Name = appointment.Path;
									groupNode.StartTime = appointment.Start;
									groupNode.EndTime = appointment.End;
									groupNode.NodeName = appointment.NodeName;
									groupNode.Annotation = timeline.Name;
									activity = createActivityNode();
									activity.Name = appointment.Title;
									activity.StartTime = appointment.Start;
									activity.EndTime = appointment.End;
									activity.NodeName = appointment.NodeName;
									activity.Annotation = appointment.Description;
									groupNode.Activities.Add(activity);
						}
							else
						{
								groupNode = createGroupNode();
								groupNode.Name = appointment.Path;
								groupNode.StartTime = appointment.Start;
								groupNode.EndTime = appointment.End;
								groupNode.Annotation = timeline.Name;
								groupNode.NodeName = timeline.Name;
								activity = createActivityNode();
								activity.Name = appointment.Title;
								activity.StartTime = appointment.Start;
								activity.EndTime = appointment.End;
								activity.Annotation = appointment.Description;
								activity.NodeName = timeline.Name;
								groupNode.Activities.Add(activity);
						}

						if (activity != null)
						{
							// Only the continuation flag is set here. No annotation note is added,
							// so activity annotations stay exactly as the appointment
							// descriptions.
							activity.IsFakeContinuation = true;
						}

						if (groupNode != null)
						{
							activities.Add(groupNode);
						}
					}
					

					{
						// Each result holds the groups in service order, an empty folder array and
						// a null third argument. A timeline with no appointments still gets a
						// result with an empty activity array.
						results[timeline] = new DayViewLoadResult(activities.ToArray(), new Finkit.ManicTime.Plugins.Folders.Folder[0], null);
					}
				}

				// The callback's dictionary is rebuilt from the key list, so every requested
				// timeline appears in it.
				onLoadComplete(timelines.ToDictionary(a => a, a => results[a]), null);
			}
			catch (Exception e)
			{
				// A failed fetch is reported for every timeline, so the caller is not left waiting.
				onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
			}
			});
		}
	}
}
