/*
 * Code-behind for the wizard view that adds an Outlook calendar timeline; it builds the
 * XAML-defined content and intercepts space key presses in a preview handler.
 */
using Finkit.ManicTime.Client.Picker;
using Finkit.ManicTime.Client.Views;
using System.Windows;
using System.Windows.Input;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : WizardView
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }

    private void PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            e.Handled = !HelperMethods.IsNumeric(e.Key);
        }
    }
}
