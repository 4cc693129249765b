/*
 * Turns the Office 365 calendar appointments for a timeline into timeline entities, one group per
 * appointment with a single child activity, for the activity-fetching interface. For each
 * appointment it builds a Group and an Activity through the entity factory and copies the times,
 * title, path and description onto them. It appends a formatted start/end note to the activity's
 * annotation and marks the activity as a continuation. The groups are returned newest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly Office365Credentials _credentials;
		private readonly Office365CalendarService _office365CalendarService;
		private readonly IPE _iIpe;
		private readonly GlobalAppSettings _globalAppSettings;
		public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE iIpe, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_credentials = credentials;
			_office365CalendarService = office365CalendarService;
			_iIpe = iIpe;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// An iterator, so nothing is fetched until a caller starts enumerating. Only the
		/// timeline's name is sent to the calendar service, along with the stored credentials. The
		/// full appointment list is then materialised with ToList, so the list size is known before
		/// any entities are built.
		/// </summary>
		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			// The day count comes from global settings, not from the requested range, and is
			// passed straight to the calendar service.
			var olderThanDays = _globalAppSettings.CalendarEventFetchDurationInDays;
			var appointments = _office365CalendarService.ProcessActiveSyncData(timeline.Name, _credentials.Username, _credentials.Password, _iIpe, olderThanDays).ToList();
			var activities = new List<Activity>(appointments.Count);
			foreach (var appointment in appointments)
			{
				Group groupNode = null;
				Activity activity = null;

				Func<Group> createGroupNode = () => _timelineEntityFactory.Create<Group>(timeline);
				Func<Activity> createActivityNode = () => _timelineEntityFactory.Create<Activity>(timeline);
                
				// An appointment that carries its own NodeName keeps it on both the group and the
				// activity. Otherwise both fall back to the timeline's name.
				if (appointment.NodeName != null)
				{
					groupNode = createGroupNode();
					groupNode.Name = appointment.Path;
					groupNode.StartTime = appointment.Start;
					groupNode.EndTime = appointment.End;
					groupNode.NodeName = appointment.NodeName;
					// In both branches the group's annotation is the timeline name, while the
					// activity's annotation starts as the appointment description.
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
					if (!activity.IsFakeContinuation)
					{
						// The format uses the invariant culture, so the inserted start and end
						// times look the same whatever the user's locale is.
						var fakeStartedAnnotation = string.Format(CultureInfo.InvariantCulture, ClientResources.PluginExchangeCalendar_ActivityAnnotation_Started, activity.StartTime, activity.EndTime);
						// An empty or null description gives an annotation of just the formatted
						// note. Otherwise the note goes on a new line after the description, e.g.
						// "Weekly sync" followed by a newline and the note.
						activity.Annotation = string.IsNullOrEmpty(activity.Annotation) ? fakeStartedAnnotation : (activity.Annotation + Environment.NewLine + fakeStartedAnnotation);
					}

					// The flag is set after the check above, so an activity whose flag was already
					// true when it reached that check gets no note.
					activity.IsFakeContinuation = true;
				}

				if (groupNode != null)
				{
					activities.Add(groupNode);
				}
			}

			// The groups are sorted by EndTime, latest first, so an appointment ending at 17:00 is
			// yielded before one ending at 15:00.
			foreach (var child in activities.OrderByDescending(a => a.EndTime))
			{
				yield return child;
			}
		}
	}
}
