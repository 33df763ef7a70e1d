/*
 * Handles the sign-up page: the sign-up handler checks username, password, e-mail and the terms
 * checkbox in that order, and the first failure shows an alert and stops. Once all pass, it builds
 * a multipart form with the hashed password, hex-encoded e-mail, language, newsletter flag and the
 * optional avatar, posts it, and reads the reply as semicolon-separated key=value pairs. An ERR
 * pair with a blocking code closes the session and aborts, while a sid pair starts the session and
 * the page is popped. The avatar handler stores the picked file in mediaFile, which the sign-up
 * handler reads later, and relabels the avatar button.
 */
using DrabeFen.Resx;
using System;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.IO;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;
using System.Web;

namespace DrabeFen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmailRegistrationPage : ContentPage
    {
        /// <summary>
        /// Avatar chosen through the avatar button; while it is null the form is sent without an
        /// avatar part.
        /// </summary>
        private Plugin.Media.Abstractions.MediaFile mediaFile = null;

        public EmailRegistrationPage()
        {
            InitializeComponent();

            // Set texts
            Label_Avatar.Text = AppResources.Avatar;
            // The sign-up handler also rejects names over 20 characters, counted after trimming.
            Entry_Username.MaxLength = App.MAX_USERNAME_LENGTH;

            // The XAML binding to TapCommand resolves against this page.
            BindingContext = this;
        }

        public System.Windows.Input.ICommand TapCommand => new Command<string>(async (url) => {
            await Launcher.OpenAsync(url);
        });

        async void Button_SignUp_Pressed(System.Object sender, System.EventArgs e)
        {
            // A null Text becomes an empty string, so an untouched field fails the 4-character
            // minimum instead of throwing. For example, "  ab  " trims to "ab", whose length of 2
            // is rejected.
            string username = Entry_Username.Text == null ? "" : Entry_Username.Text.Trim();
            if (username.Length < App.MIN_USERNAME_LENGTH)
            {
                await DisplayAlert(AppResources.Error, String.Format(AppResources.Err_UsernameTooShort, App.MIN_USERNAME_LENGTH), AppResources.Ok);
                return;
            }
            else if (username.Length > App.MAX_USERNAME_LENGTH)
            {
                await DisplayAlert(AppResources.Error, String.Format(AppResources.Err_UsernameTooLong, App.MAX_USERNAME_LENGTH), AppResources.Ok);
                return;
            }

            // Both fields are trimmed; the whitespace check below compares the trimmed password
            // with the raw text.
            string password = Entry_Password.Text == null ? "" : Entry_Password.Text.Trim();
            string passwordRepeat = Entry_RepeatPassword.Text == null ? "" : Entry_RepeatPassword.Text.Trim();

            if (password.Length < App.MIN_PASSWORD_LENGTH)
            {
                await DisplayAlert(AppResources.Error, String.Format(AppResources.Err_PasswordTooShort, App.MIN_PASSWORD_LENGTH), AppResources.Ok);
                return;
            }
            else if (Entry_Password.Text.Length != password.Length)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_PasswordWithLeadingOrTrailingWhitespace, AppResources.Ok);
                return;
            }
            else if (!password.Equals(passwordRepeat))
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_RetypedPasswordMismatch, AppResources.Ok);
                return;
            }

            string emailAddress = Entry_EmailAddress.Text == null ? "" : Entry_EmailAddress.Text.Trim();

            if (emailAddress.Length == 0)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_MissingEmail, AppResources.Ok);
                return;
            }
            if (!SydaRaUtils.IsValidEmail(emailAddress))
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_InvalidEmail, AppResources.Ok);
                return;
            }

            // The terms checkbox is the last local check; nothing is sent until every check above
            // has passed.
            if (!CheckBox_TermsAndConditions.IsChecked)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_TermsAndConditions, AppResources.Ok);
                return;
            }

            using HttpClient client = new HttpClient();
            // Only the lowercased hash from GetHash goes into the form; the password text itself
            // is never added.
            string passwordHash = SydaRaUtils.GetHash(password).ToLower();

            using MultipartFormDataContent form = new MultipartFormDataContent();
            // The username is URL-encoded and the e-mail hex-encoded through StringToHex, so the
            // server receives them in these encodings rather than as plain text.
            form.Add(new StringContent(HttpUtility.UrlEncode(username)), "user");
            form.Add(new StringContent(passwordHash), "hash");
            form.Add(new StringContent(SydaRaUtils.StringToHex(emailAddress)), "email");
            form.Add(new StringContent(SydaRaUtils.getLanguageCode()), "language");
            // The newsletter choice is sent as "1" when checked and "0" otherwise.
            form.Add(new StringContent(CheckBox_SubscribeNewsletter.IsChecked ? "1" : "0"), "newsletter");

            try
            {
                // Prepare avatar
                if (mediaFile != null)
                {
                    var fileContent = new StreamContent(mediaFile.GetStream());
                    // The extension is trimmed and lowercased, so ".PNG" and ".Jpeg" still match.
                    // Any other extension shows the format error and ends the whole sign-up before
                    // a request is sent.
                    string fileExtension = System.IO.Path.GetExtension(mediaFile.Path).Trim().ToLower();
                    switch (fileExtension)
                    {
                        case ".png":
                            fileContent.Headers.Add("Content-Type", "image/png");
                            break;
                        case ".jpg":
                        case ".jpeg":
                            fileContent.Headers.Add("Content-Type", "image/jpeg");
                            break;
                        default:
                            fileContent.Dispose();
                            await DisplayAlert(AppResources.Error, AppResources.Err_AvatarFormat, AppResources.Ok);
                            return;
                    }
                    // The part's file name is "avatar" plus the extension, for example
                    // "avatar.jpg".
                    form.Add(fileContent, "avatar", "avatar" + fileExtension);
                }

                HttpResponseMessage response = await client.PostAsync("https://www.trivia-host.example/mobile/signup_email.php", form);
                string result = await response.Content.ReadAsStringAsync();

                // Newlines are removed before splitting, so "sid=abc;\n" becomes "sid=abc;" and
                // then the pieces "sid=abc" and "". The empty piece has the key "" and matches no
                // case.
                result = result.Replace("\n", "");
                string[] parameters = result.Split(';');

                string sid = null;
                foreach (string parameter in parameters)
                {
                    string[] keyAndVal = parameter.Split('=');
                    switch (keyAndVal[0])
                    {
                        case "ERR":
                            // An unrecognised error code keeps the unknown-error text and still
                            // counts as blocking.
                            bool isErrorBlocking = true;
                            string errorMessage = AppResources.Err_Unknown;
                            switch (keyAndVal[1])
                            {
                                case "invalidemail":
                                    errorMessage = AppResources.Err_InvalidEmail;
                                    break;
                                case "connection":
                                    errorMessage = AppResources.Err_Connection;
                                    break;
                                case "username":
                                    errorMessage = AppResources.Err_UsernameNotAvailable;
                                    break;
                                case "avatarformat":
                                    errorMessage = AppResources.Err_AvatarFormat;
                                    // The avatar codes are not blocking: the loop goes on, so a
                                    // sid later in the same reply still completes sign-up without
                                    // the avatar.
                                    isErrorBlocking = false;
                                    break;
                                case "avatarsize":
                                    errorMessage = AppResources.Err_InvalidAvatar;
                                    isErrorBlocking = false;
                                    break;
                                case "avatarmove":
                                    errorMessage = AppResources.Err_AvatarGeneric;
                                    isErrorBlocking = false;
                                    break;
                                case "insert":
                                    errorMessage = AppResources.Err_GenericSignUp;
                                    break;
                                case "bannedemail":
                                    errorMessage = AppResources.Err_SignUpBannedEmail;
                                    break;
                                case "bannedIpAddress":
                                    errorMessage = AppResources.Err_IpAddressBanned;
                                    break;
                            }

                            if (isErrorBlocking)
                            {
                                // The session is closed before the alert, so a failed sign-up
                                // leaves no session behind.
                                await SydaRaSession.GetInstance().CloseSession();
                                await DisplayAlert(AppResources.Error, errorMessage, AppResources.Ok);
                                return;
                            }
                            break;
                        case "sid":
                            sid = keyAndVal[1];
                            break;
                    }
                }

                // A session is registered only if the reply carried a sid pair; a reply with
                // neither a sid nor a blocking error is reported as a connection failure.
                if (username != null && sid != null)
                {
                    // Register Session
                    SydaRaSession.GetInstance().SetSession(username, sid);
                }
                else
                {
                    await DisplayAlert(AppResources.Error, AppResources.Err_UnableToConnect, AppResources.Ok);
                    return;
                }

                // Success
                DisplayAlert(AppResources.Success, AppResources.RegistrationConfirmMessage, AppResources.Ok);
                // The success alert is not awaited, so the page is popped without waiting for the
                // user to dismiss it.
                await Navigation.PopAsync();
            }
            catch (Exception ex)
            {
                // Any exception thrown during the avatar stream, the request or the parsing is
                // logged and reported as a generic sign-up error.
                SydaRaUtils.PrintStackTrace(ex);
                await DisplayAlert(AppResources.Error, AppResources.Err_GenericSignUp, AppResources.Ok);
            }
        }

        async void Button_Avatar_Pressed(System.Object sender, System.EventArgs e)
        {
            // The returned value replaces any earlier selection, null included, and the next
            // sign-up uses it.
            mediaFile = await SydaRaUtils.PickImage();
            UpdateSelectionButton();
        }

        /// <summary>
        /// Sets the button text to the select prompt when no avatar is held, or to the
        /// change-selection prompt when one is.
        /// </summary>
        private void UpdateSelectionButton()
        {
            if (mediaFile == null)
            {
                Button_Avatar.Text = AppResources.Select;
            } else
            {
                Button_Avatar.Text = AppResources.ChangeSelection;
            }
        }
    }
}
