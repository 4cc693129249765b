/*
 * Code-behind for a WPF ViewControl that holds no logic of its own; its constructor only loads the
 * XAML-defined layout through InitializeComponent.
 */
using System.Windows;

using ClientPlugins.GoogleCalendar.Core;

using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>
/// Interaction logic for AddGoogleCalendarTimelineView.xaml
/// </summary>
public partial class AddGoogleCalendarTimelineView : ViewControl
{
	public AddGoogleCalendarTimelineView()
	{
		this.InitializeComponent();
	}
}
