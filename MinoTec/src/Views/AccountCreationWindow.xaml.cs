using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using ReactiveUI;
using System.Reactive.Disposables;
using MinoTec.Models.ApplicationState;
using MinoTec.util;
using MinoTec.ViewInterfaces;
using MinoTec.ViewModels;

namespace MinoTec.Views
{
    /// <summary>
    /// Прототип окна регистрации.
    /// </summary>
    public partial class AccountCreationWindow : ReactiveWindow<AccountCreationViewModel>, IShowable
    {
        /// <inheritdoc />
        public AccountCreationWindow(IApplicationState applicationState)
        {
            InitializeComponent();

            ViewModel = new AccountCreationViewModel(applicationState, null);
            this.WhenActivated((disp) =>
            {
                ///Биндинг заполнения данных об аккаунте. Список транспортов и выбранный - делаются здесь,
                ///иначе привязка полей выбора транспорта приводит к исключению проверки времени жизни
                this.Bind(ViewModel, vm => vm.UserLogin, v => v.UserLogin.Text)
                    .DisposeWith(disp);

                this.Bind(ViewModel, vm => vm.ServerName, v => v.ServerName.Text)
                    .DisposeWith(disp);

                this.Bind(ViewModel, vm => vm.IsRememberDetails, v => v.RememberCheckBox.IsChecked)
                    .DisposeWith(disp);

                this.OneWayBind(ViewModel, vm => vm.TransportTypes, v => v.TransportType.ItemsSource)
                    .DisposeWith(disp);

                this.Bind(ViewModel, vm => vm.SelectedTransport, v => v.TransportType.Text)
                    .DisposeWith(disp);

                this.Bind(ViewModel, vm => vm.SelectedTransport, v => v.TransportType.SelectionBoxItem)
                    .DisposeWith(disp);

                this.Bind(ViewModel, vm => vm.IsEnableSTUN, v => v.StunEnableCheckBox.IsChecked)
                    .DisposeWith(disp);

                this.BindCommand(ViewModel, vm => vm.Save, v => v.SaveButton)
                    .DisposeWith(disp);
            });
        }

        /// <summary>
        /// Обработчик нажатия на кнопку "Сохранить аккаунт".
        /// Сохраняет информацию об аккаунте и закрывает окно.
        /// </summary>
        /// <param name="sender">Инициатор события.</param>
        /// <param name="e">Событие.</param>
        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // DialogResult can only be set on a window opened with ShowDialog, otherwise it
            // throws. Setting it also closes the window, so the caller's ShowDialog returns true
            // here.
            if (ComponentDispatcher.IsThreadModal)
            {
                DialogResult = true;
                return;
            }

            // A window shown without ShowDialog has no dialog result, so it is just closed.
            Close();
        }
        
        /// <summary>
        /// Функция для показа пароля по нажатию на кнопку.
        /// На данный момент используется <see cref="PasswordUnmask"/>:
        /// ставит видимость в 0 - показывает textbox,
        /// "ставит видимость в 1 - скрывает PasswordBox.
        /// </summary>
        private void ShowPasswordFunction()
        {
            // Setting Text raises TextChanged, whose handler writes the text back into
            // UserPassword, so both boxes hold the same password while it is shown.
            PasswordUnmask.Visibility = System.Windows.Visibility.Visible;
            UserPassword.Visibility = System.Windows.Visibility.Hidden;
            PasswordUnmask.Text = UserPassword.Password;
        }

        /// <summary>
        /// Функция для показа пароля по нажатию на кнопку.
        /// На данный момент используется <see cref="PasswordUnmask"/>:
        /// ставит видимость в 1 - скрывает <see cref="PasswordUnmask"/>,
        /// "ставит видимость в 0 - показывает <see cref="UserPassword"/>.
        /// </summary>
        private void HidePasswordFunction()
        {
            // Nothing is copied back here, because edits made in PasswordUnmask already reached
            // UserPassword through its TextChanged handler.
            PasswordUnmask.Visibility = System.Windows.Visibility.Hidden;
            UserPassword.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Фронтовая привязка к свойству <see cref="PasswordBox.Password"/>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserPassword_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // The ViewModel is assigned only after InitializeComponent, so a PasswordChanged
            // raised before that finds it null.
            if (ViewModel != null)
            {
                ViewModel.UserPassword = ((PasswordBox)sender).Password;
            }
        }

        /// <summary>
        /// Обработчик события мышки по кнопки, для предпросмотра пароля.
        /// Ставит видимость textbox в 0 - показывает textbox.
        /// "Ставит видимость в 1 - скрывает PasswordBox.
        /// </summary>
        /// <param name="sender">Инициатор события.</param>
        /// <param name="e">Событие.</param>
        private void ShowPassword_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowPasswordFunction();
        }

        /// <summary>
        /// Обработчик события отжатия мышки по кнопки, для предпросмотра пароля.
        /// Ставит видимость textbox в 1 - скрывает textbox.
        /// "Ставит видимость в 0 - показывает PasswordBox.
        /// </summary>
        /// <param name="sender">Инициатор события.</param>
        /// <param name="e">Событие.</param>
        private void ShowPassword_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HidePasswordFunction();
        }

        /// <summary>
        /// Обработчик события ухода мышки с кнопки, для предпросмотра пароля.
        /// Ставит видимость textbox в 1 - скрывает textbox.
        /// "Ставит видимость в 0 - показывает PasswordBox.
        /// </summary>
        /// <param name="sender">Инициатор события.</param>
        /// <param name="e">Событие.</param>
        private void ShowPassword_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // A button released outside the image does not reach its PreviewMouseUp, so leaving
            // the image must also mask the password again.
            HidePasswordFunction();
        }

        /// <summary>
        /// Обработчик события изменения длобавленного текста в <see cref="PasswordUnmask"/>
        /// </summary>
        /// <param name="sender">Инициатор события</param>
        /// <param name="e">Событие.</param>
        private void PasswordUnmask_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UserPassword.Password = (sender as TextBox).Text;
        }

        private void CancelButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // As in Save, false closes a modal window and ShowDialog returns false.
            if (ComponentDispatcher.IsThreadModal)
            {
                DialogResult = false;
                return;
            }
            Close();
        }

        /// <summary>
        /// Фильтрация вводимых символов в текстовое поле <see cref="UserLogin"/>
        /// </summary>
        /// <param name="sender">Инициатор события</param>
        /// <param name="e">Событие.</param>
        private void UserLogin_OnPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marking the input handled drops it before it reaches the box. This covers typed text
            // only; pasting is filtered in CommandBinding_OnExecuted.
            e.Handled = !TextFilter.IsTextValidLogin(e.Text);
        }
        /// <summary>
        /// Фильтрация вводимых функциональных кнопок
        /// Space, Tab.
        /// </summary>
        /// <param name="sender">Инициатор события</param>
        /// <param name="e">Событие.</param>
        private void UserLogin_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A space raises no PreviewTextInput, so it is blocked at the key level. Blocking Tab
            // also keeps it from moving focus out of the login box.
            if (e.Key == Key.Space || e.Key == Key.Tab)
            {
                e.Handled = true;
            }
        }


        /// <summary>
        /// Функция очищает буфер передачи в <see cref="UserLogin"/>, чтобы вставить готовую строку.
        /// </summary>
        /// <param name="sender">Инициатор события</param>
        /// <param name="e">Событие.</param>
        private void CommandBinding_OnExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // Marked handled first, so the default paste never runs, even when the sender is not a
            // TextBox.
            e.Handled = true;
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            // The filtered clipboard text replaces the whole login instead of being inserted at
            // the caret.
            textBox.Text = TextFilter.FilterNonValidCharsInLogin(System.Windows.Clipboard.GetText());
            // Setting Text moves the caret to the start, so it is put back at the end.
            textBox.CaretIndex = textBox.Text.Length;
        }
    }
}
