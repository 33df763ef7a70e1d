/*
 * A popup page that collects a new password twice, and optionally the current one, checks the new
 * entry, and reports either the entered values or a cancellation through delegates supplied by the
 * caller. Each constructor picks one of two modes, change or set, by storing one pair of callbacks
 * and leaving the other pair null. The mode flag then decides which pair every handler invokes, so
 * the null pair is never called.
 */
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangePasswordPopupView : Rg.Plugins.Popup.Pages.PopupPage
    {
        public delegate void PasswordChangedCallback(string oldPassword, string password);
        public delegate void PasswordChangedCancelCallback();
        public delegate void PasswordSetCallback(string password);
        public delegate void PasswordSetCancelCallback();

        private readonly PasswordChangedCallback ChangeCallback;
        private readonly PasswordChangedCancelCallback CancelChangeCallback;

        private readonly PasswordSetCallback SetCallback;
        private readonly PasswordSetCancelCallback CancelSetCallback;

        /// <summary>
        /// Fixed by the chosen constructor; true means change mode with the old-password field
        /// shown.
        /// </summary>
        private readonly bool RequestOldPassword;

        public ChangePasswordPopupView(PasswordChangedCallback callback, PasswordChangedCancelCallback cancelCallback)
        {
            InitializeComponent();

            RequestOldPassword = true;

            ChangeCallback = callback;
            CancelChangeCallback = cancelCallback;

            SetCallback = null;
            CancelSetCallback = null;

            // The XAML hides the old-password label and entry by default, so change mode has to
            // show them here.
            Label_OldPassword.IsVisible = true;
            Entry_OldPassword.IsVisible = true;
        }

        public ChangePasswordPopupView(PasswordSetCallback callback, PasswordSetCancelCallback cancelCallback)
        {
            InitializeComponent();

            RequestOldPassword = false;

            ChangeCallback = null;
            CancelChangeCallback = null;

            SetCallback = callback;
            CancelSetCallback = cancelCallback;

            Label_OldPassword.IsVisible = false;
            Entry_OldPassword.IsVisible = false;
        }

        /// <summary>
        /// Losing focus counts as a cancellation, so the caller gets the same cancel callback as
        /// from the Cancel button.
        /// </summary>
        private void PopupPage_Unfocused(object sender, FocusEventArgs e)
        {
            if (RequestOldPassword)
            {
                CancelChangeCallback.Invoke();
            }
            else
            {
                CancelSetCallback.Invoke();
            }
        }

        private void Button_Cancel_Pressed(object sender, EventArgs e)
        {
            if (RequestOldPassword)
            {
                CancelChangeCallback.Invoke();
            }
            else
            {
                CancelSetCallback.Invoke();
            }
        }

        async private void Button_Continue_Pressed(object sender, EventArgs e)
        {
            // The old password is trimmed and becomes "" when the entry is blank, and null in set
            // mode; none of the checks below look at it.
            string oldPassword = (RequestOldPassword ? ((Entry_OldPassword.Text == null) ? "" : Entry_OldPassword.Text.Trim()) : null);
            string newPassword = ((Entry_Password.Text == null) ? "" : Entry_Password.Text.Trim());
            string retypedNewPassword = ((Entry_Password_Repeat.Text == null) ? "" : Entry_Password_Repeat.Text.Trim());

            // The length is measured after trimming, so "  abc1234  " counts as 7 characters and
            // is rejected.
            if (newPassword.Length < App.MIN_PASSWORD_LENGTH)
            {
                await DisplayAlert(Resx.AppResources.Error, String.Format(Resx.AppResources.Err_PasswordTooShort, App.MIN_PASSWORD_LENGTH), Resx.AppResources.Ok);
                return;
            }

            // Text cannot be null here because the trimmed length is at least 8. For example,
            // "password1 " has 10 raw characters but 9 after trimming, so it is rejected.
            if (Entry_Password.Text.Length != newPassword.Length)
            {
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_PasswordWithLeadingOrTrailingWhitespace, Resx.AppResources.Ok);
                return;
            }

            // The repeated entry is compared after trimming, so extra spaces there do not cause a
            // mismatch.
            if (!newPassword.Equals(retypedNewPassword))
            {
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_RetypedPasswordMismatch, Resx.AppResources.Ok);
                return;
            }

            // Nothing in this handler closes the popup; it only passes the trimmed values to the
            // callback for the current mode.
            if (RequestOldPassword)
            {
                ChangeCallback.Invoke(oldPassword, newPassword);
            }
            else
            {
                SetCallback.Invoke(newPassword);
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Runs on every size change, so the content always stays at half the page width.
            StackLayout_Page.WidthRequest = width * 0.5;
        }
    }
}
