namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The source type and the timeline type share the same identifier string.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";

    /// <summary>
    ///     The timeline type name.
    /// </summary>
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}
