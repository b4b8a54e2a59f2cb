// Stand-in for the host: its WPF view types. Only the wizards touch them; nothing here runs without WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static Color FromArgb(int argb) =>
            Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public class WizardView : Page
    {
        public static Page CreateView<TView>(object viewModel, List<Action<Page>> postCreateActions = null) where TView : WizardView, new()
        {
            var view = new TView { DataContext = viewModel };
            postCreateActions?.ForEach(action => action(view));
            return view;
        }
    }

    public class WizardViewController(WizardView view)
    {
        /// <summary>Shows the wizard's first page, with the timeline to edit when a wizard state is given.</summary>
        public Task Initialize(object model)
        {
            var page = model is WizardState<Timeline> state ? (WizardModel<TimelineEditorWizardState>)state.FirstPage : (WizardModel<TimelineEditorWizardState>)model;
            if (model is WizardState<Timeline> edited)
                page.State.EditedTimeline = edited.EditedTimeline;
            page.WindowHost = Window.GetWindow(view);
            view.DataContext = page;
            page.OnViewLoaded(false);
            return Task.CompletedTask;
        }
    }

    public static class ViewHelper
    {
        public static WizardViewController ForView(WizardView view) => new(view);

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowMessage(Window owner, string title, string message, MessageButtons buttons) =>
            MessageBox.Show(owner, message, title, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);
    }
}

namespace Finkit.ManicTime.Client.Picker
{
    using System.Windows.Input;

    public static class HelperMethods
    {
        public static bool IsNumeric(Key key) =>
            key is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9;
    }
}
