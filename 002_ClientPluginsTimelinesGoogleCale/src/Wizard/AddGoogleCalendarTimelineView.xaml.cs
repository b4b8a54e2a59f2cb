/*
 * Code-behind for a wizard view control whose constructor only builds the layout defined in its
 * XAML.
 */
using Finkit.ManicTime.Client.Main.Views;

using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>
/// Interaction logic for AddGoogleCalendarTimelineView.xaml
/// </summary>
public partial class AddGoogleCalendarTimelineView: ViewControl
{
	public AddGoogleCalendarTimelineView()
	{
		InitializeComponent();
	}
}
