using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// One calendar event as the timeline shows it: Path is the calendar's name, NodeName the
    /// event's first category, if any.
    /// </summary>
    public record Appointment(string Title, DateTime Start, DateTime End, string Description, string Path, string NodeName);
}
