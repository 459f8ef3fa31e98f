using System.Reflection;
using ReactiveUI;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The running version, the newer one when an update check found it, and the update check.
    /// </summary>
    public partial class HelpView : ReactiveUserControl<HelpViewModel>
    {
        public HelpView(HelpViewModel viewModel)
        {
            InitializeComponent();
            ViewModel = viewModel;
            DataContext = ViewModel;
            VersionText.Text = "Solnemex for Windows " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
