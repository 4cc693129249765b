using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// The plugin host discovers this class through the Plugin attribute.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        /// <summary>
        /// The timeline type name reuses the source type name, so changing one changes both.
        /// </summary>
        public const string TimelineTypeName = SourceTypeName;
    }

}
