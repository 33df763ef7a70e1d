/*
 * Collects a recovery code and a new password, typed twice, and hands them to delegates supplied
 * by the caller. Continue checks the password entries and awaits the recovery callback only if
 * every check passes. Cancel, or the page losing focus, calls the cancel callback without awaiting
 * it.
 */
using DrabeFen.Resx;
using Rg.Plugins.Popup.Pages;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordRecoveryView : PopupPage {
        public delegate Task PasswordRecoveryCallback(string code, string password);
        public delegate Task PasswordRecoveryCancelCallback();

        private readonly PasswordRecoveryCallback RecoveryCallback;
        private readonly PasswordRecoveryCancelCallback CancelCallback;

        public PasswordRecoveryView(PasswordRecoveryCallback recoveryCallback, PasswordRecoveryCancelCallback cancelCallback) {
            InitializeComponent();
            RecoveryCallback = recoveryCallback;
            CancelCallback = cancelCallback;
        }

        private void PopupPage_Unfocused(object sender, FocusEventArgs e) {
            CancelCallback();
        }

        private void Button_Cancel_Pressed(object sender, EventArgs e) {
            CancelCallback();
        }

        private async void Button_Continue_Pressed(object sender, EventArgs e) {
            string password;
            string passwordRetyped;

            // A null entry becomes empty, so an untouched field fails the length check instead of
            // throwing.
            password = Entry_Password.Text == null ? "" : Entry_Password.Text.Trim();

            if(password.Length < App.MIN_PASSWORD_LENGTH) {
                await DisplayAlert(AppResources.Error, string.Format(AppResources.Err_PasswordTooShort, App.MIN_PASSWORD_LENGTH), AppResources.Ok);
                return;
            }

            // Text is non-null here, since null would have failed the length check above. Example:
            // " abcdefgh" is 9 characters raw and 8 trimmed, so it is rejected.
            if(Entry_Password.Text.Length != password.Length) {
                await DisplayAlert(AppResources.Error, AppResources.Err_PasswordWithLeadingOrTrailingWhitespace, AppResources.Ok);
                return;
            }

            // The repeat is trimmed too, so surrounding spaces in it still match.
            passwordRetyped = Entry_Password_Repeat.Text == null ? "" : Entry_Password_Repeat.Text.Trim();

            if(!password.Equals(passwordRetyped)) {
                await DisplayAlert(AppResources.Error, AppResources.Err_RetypedPasswordMismatch, AppResources.Ok);
                return;
            }

            // The code is passed as typed: untrimmed, possibly null.
            await RecoveryCallback(Entry_RecoveryCode.Text, password);
        }

        protected override void OnSizeAllocated(double width, double height) {
            base.OnSizeAllocated(width, height);

            // Example: a width of 800 gives a layout 400 wide.
            StackLayout_Page.WidthRequest = width * 0.5;
        }
    }
}
