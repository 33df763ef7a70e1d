/*
 * Shows a popup that asks for a password before account deletion and passes the outcome to two
 * callbacks supplied by the caller. The Delete button sends the entered password to the deletion
 * callback. The Cancel button and losing focus both call the cancel callback. The popup does no
 * deletion and does not close itself; the callbacks decide what happens next.
 */
using Newtonsoft.Json;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserDeletionView : PopupPage
    {
        private readonly UserDeletionCallback DeletionCallback;
        private readonly UserDeletionCancelCallback CancelCallback;

        public UserDeletionView(UserDeletionCallback deletionCallback, UserDeletionCancelCallback cancelCallback)
        {
            InitializeComponent();
            DeletionCallback = deletionCallback;
            CancelCallback = cancelCallback;
        }

        public delegate void UserDeletionCallback(string password);

        public delegate void UserDeletionCancelCallback();

        private void PopupPage_Unfocused(object sender, FocusEventArgs e)
        {
            CancelCallback();
        }

        private void Button_Cancel_Pressed(object sender, EventArgs e)
        {
            CancelCallback();
        }

        private void Button_Continue_Pressed(object sender, EventArgs e)
        {
            // A null entry becomes an empty string, so the callback never receives null; "  abc "
            // arrives as "abc".
            string password = Entry_Password.Text == null ? "" : Entry_Password.Text.Trim();
            DeletionCallback(password);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The panel takes half the popup's width, e.g. 800 becomes 400, and this is recomputed
            // on every size change.
            this.StackLayout_Page.WidthRequest = width * 0.5;
        }
    }
}
