/*
 * Caller-supplied delegates, fixed at construction, carry every result out of the popup, while the
 * page itself only validates input, clears the entry and sizes its panel.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordPopupView : PopupPage
    {
        public delegate void PasswordProvidedCallback(string password);
        public delegate void PasswordCancelCallback();

        readonly PasswordProvidedCallback Callback;
        readonly PasswordCancelCallback CancelCallback;

        public PasswordPopupView(PasswordProvidedCallback callback, PasswordCancelCallback cancelCallback)
        {
            InitializeComponent();

            this.Callback = callback;
            this.CancelCallback = cancelCallback;
        }

        private async void Button_Continue_Pressed(object sender, EventArgs e)
        {
            var password = Entry_Password.Text;

            // Null text stays null, and whitespace-only text becomes null, so "   " (trimmed
            // length 0) reaches the alert just as an untouched entry does.
            if (password?.Trim().Length == 0)
                password = null;

            if (password == null)
            {
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_MissingPassword, Resx.AppResources.Ok);
                return;
            }

            // The untrimmed text is passed on, so " abc " arrives with its spaces.
            Callback(Entry_Password.Text);

            // Runs after the callback returns, so the entry starts empty if this popup is shown
            // again.
            Entry_Password.Text = "";
        }

        private async void Button_Cancel_Pressed(object sender, EventArgs e)
        {
            CancelCallback();
        }

        /// <summary>
        /// Losing focus takes the same path as the Cancel button.
        /// </summary>
        private async void PopupPage_Unfocused(object sender, FocusEventArgs e)
        {
            CancelCallback();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The panel takes half the allocated width, for example 200 when the width is 400.
            StackLayout_Page.WidthRequest = width * 0.5;
        }
    }
}
