using System.Windows;
using ReactiveUI;
using MinoTec.Models.ApplicationState;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// The call history with its actions on the selected call.
    /// </summary>
    public partial class HistoryView : ReactiveUserControl<HistoryViewModel>
    {
        private readonly IApplicationState _applicationState;

        public HistoryView(IApplicationState applicationState, HistoryViewModel viewModel)
        {
            InitializeComponent();
            _applicationState = applicationState;
            ViewModel = viewModel;
            DataContext = ViewModel;
        }

        /// <summary>
        /// Empties the history and its store after confirmation.
        /// </summary>
        private void ClearButton_OnClick(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("Clear the whole call history?", "Call history",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            _applicationState.HistoryManager.ClearHistory();
        }
    }
}
