/*
 * Drives the player's profile screen: on its first appearance it loads the account state from the
 * game's web server, then each button handler sends one change request and updates the controls
 * from the reply. Most requests carry the session's username and session id. Most replies are
 * parsed the same way: newlines are removed, the text is split on ';' into key=value tokens, and
 * an ERR=code token is mapped to a localized alert. HasPassword, HasFacebook and HasApple are
 * shared between handlers, so the visibility helpers can recompute which link, unlink and password
 * controls show. Email, password and account deletion go through popups whose completion and
 * cancel callbacks finish the request and close the popup.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Plugin.FacebookClient;
using DrabeFen.Data;
using DrabeFen.Resx;
using DrabeFen.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProfilePage : ContentPage
    {
        private const bool DEACTIVATE_FACEBOOK_ON_IOS = true;

        /// <summary>
        /// Holds whatever source the XAML gave Image_Avatar. It is captured on first appearance,
        /// before a server avatar can replace it, so removing the avatar can put it back.
        /// </summary>
        private ImageSource defaultAvatarImageSource;

        /// <summary>
        /// Set on the first PageAppearing for this page. It keeps the one-time setup and the
        /// profile request from running again each time the page reappears.
        /// </summary>
        private bool Initialized;

        /// <summary>
        /// The email the server last confirmed. It is filled while parsing the profile reply and
        /// replaced only after an update succeeds. Cancelling an email change restores the label
        /// from it.
        /// </summary>
        private string StoredEmail;

        /// <summary>
        /// The address typed in the email prompt. It is held while the password popup is open,
        /// because the popup's completion callback receives only the password.
        /// </summary>
        private string PendingEmail;

        /// <summary>
        /// Whether the account has a password. It chooses which password row shows and, together
        /// with HasApple, whether Facebook may be unlinked.
        /// </summary>
        private bool HasPassword;

        /// <summary>
        /// True when the profile reply had a facebookid token or after linking succeeds; cleared
        /// after unlinking succeeds.
        /// </summary>
        private bool HasFacebook;

        /// <summary>
        /// True when the profile reply had an applesub token or after an Apple ID link succeeds. It
        /// counts as another way to sign in when deciding whether Facebook can be unlinked.
        /// </summary>
        private bool HasApple;


        /// <summary>
        /// Resets all state and subscribes to the application-wide PageAppearing event. The data
        /// loading waits until this page is first shown.
        /// </summary>
        public ProfilePage()
        {

            Initialized = false;
            StoredEmail = null;
            PendingEmail = null;
            HasPassword = false;
            HasFacebook = false;
            HasApple = false;
            InitializeComponent();

            // PageAppearing fires for every page in the app, so the handler has to filter for this
            // page.
            Application.Current.PageAppearing += OnPageAppearing;
        }

        /// <summary>
        /// The page listens to PageAppearing only while it is shown, so a closed page is not kept
        /// alive by the application; it listens again before the event of its next appearance.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Application.Current.PageAppearing -= OnPageAppearing;
            Application.Current.PageAppearing += OnPageAppearing;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Application.Current.PageAppearing -= OnPageAppearing;
        }

        public void OnPageAppearing(object sender, Page e)
        {
            // Appearances of other pages are ignored.
            if (e == this)
            {
                // Only the first appearance loads data; later appearances keep the values already
                // shown.
                if (!Initialized)
                {
                    // The Facebook row is hidden on iOS. UpdateFacebookConnectionButtons returns
                    // early there, so these controls stay hidden.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        Label_FacebookProfile.IsVisible = false;
                        StackLayout_FacebookConnected.IsVisible = false;
                        StackLayout_FacebookNotConnected.IsVisible = false;
                    }

                    Initialized = true;

                    // Captured before RetrieveUserData can replace the source with the server
                    // avatar.
                    defaultAvatarImageSource = Image_Avatar.Source;

                    Title = String.Format(AppResources.Title_ProfilePage, SydaRaSession.GetInstance().Username);
                    // Shows zero credits as a placeholder until the server reply arrives.
                    UpdateCredits(null, 0);
                    // Not awaited, since the method is async void: the page shows at once and the
                    // controls fill in when the reply has been parsed.
                    RetrieveUserData();
                }
            }
        }

        /// <summary>
        /// Fetches the profile as a ';'-separated list of key=value tokens and applies it to the
        /// controls. For example, a reply of credits=12;newsletter=1 sets creditsLeft to 12 and
        /// marks the newsletter as subscribed. Unknown keys and empty tokens, such as one after a
        /// trailing ';', fall through the switch. A number that fails Int32.Parse, a key with no
        /// '=' that reaches a case, or a network failure lands in the catch with the generic
        /// profile error.
        /// </summary>
        public async void RetrieveUserData()
        {
            // The username is URL-encoded because the player types it freely and it could hold
            // characters that break the query string.
            string paramsStr = "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                               "&sid=" + SydaRaSession.GetInstance().SessionId;

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/get_user_data.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                // Newlines are removed so a trailing line break does not end up inside the last
                // value.
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                // Defaults for keys the reply may omit: no subscription, no avatar, no password,
                // no links and an active account. newsletter starts null so that its absence can
                // be detected after the loop.
                DateTime? subscriptionStartDate = null;
                DateTime? subscriptionExpirationDate = null;
                int? creditsLeft = 0;
                string avatarLink = null;
                bool hasPassword = false;
                string facebookid = null;
                string appleSub = null;
                bool? newsletter = null;
                bool isAccountActive = true;

                foreach (string token in tokens)
                {
                    // Split on every '=': the key is the text before the first '=', and tuple[1]
                    // stops at a second '=' if the value contains one.
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        // An ERR token aborts the whole load after an alert. Tokens after it are
                        // ignored and no control is updated.
                        case "ERR":
                            {
                                string errMsg = AppResources.Err_Unknown;

                                // Codes other than connection and session keep the unknown-error
                                // message.
                                switch (tuple[1])
                                {
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        break;
                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;

                        case "startdate":
                            // Both dates arrive as Unix timestamps parsed as 32-bit integers; a
                            // value that does not parse sends the load to the catch.
                            subscriptionStartDate = SydaRaUtils.GetDateTimeFromUnixTimestamp(Int32.Parse(tuple[1]));
                            break;

                        case "enddate":
                            subscriptionExpirationDate = SydaRaUtils.GetDateTimeFromUnixTimestamp(Int32.Parse(tuple[1]));
                            break;

                        case "credits":
                            creditsLeft = Int32.Parse(tuple[1]);
                            break;

                        case "avatar":
                            avatarLink = tuple[1];
                            break;

                        case "email":
                            // Written straight to the field rather than to a local, so StoredEmail
                            // already holds this value even if a later token makes the load fail.
                            StoredEmail = tuple[1];
                            break;

                        case "facebookid":
                            facebookid = tuple[1];
                            break;

                        case "newsletter":
                            // Only the exact value 1 counts as true; 0, an empty value or any
                            // other text means false.
                            newsletter = tuple[1].Equals("1");
                            break;

                        case "haspassword":
                            hasPassword = tuple[1].Equals("1");
                            break;

                        case "applesub":
                            appleSub = tuple[1];
                            break;

                        case "active":
                            isAccountActive = tuple[1].Equals("1");
                            break;
                    }
                }

                // StoredEmail and newsletter stay null when the reply lacks those keys. In that
                // case the page shows an error and closes itself instead of showing a half-filled
                // profile.
                if (creditsLeft == null || StoredEmail == null || newsletter == null)
                {
                    await DisplayAlert(AppResources.Error, AppResources.Err_GenericProfile, AppResources.Ok);
                    await Navigation.PopAsync();
                    return;
                }

                // The flags are copied to the fields only after the reply passed the check above,
                // so a rejected load leaves them at their constructor values.
                HasPassword = hasPassword;
                // The key only has to be present; the id itself is not kept.
                HasFacebook = facebookid != null;
                HasApple = appleSub != null;

                // The end date is shown only while now lies between start and end, both ends
                // included. For example, with start 100, end 200 and now 150 the end date is
                // shown, while now 250 falls back to the credit count. A missing start or end also
                // falls back to credits.
                DateTime? subscriptionEndDateIfActive = null;
                if (subscriptionStartDate != null
                    && subscriptionExpirationDate != null
                    && subscriptionStartDate <= DateTime.Now
                    && subscriptionExpirationDate >= DateTime.Now)
                {
                    subscriptionEndDateIfActive = subscriptionExpirationDate;
                }

                UpdateCredits(subscriptionEndDateIfActive, (int)creditsLeft);

                Label_EmailAddress_Value.Text = StoredEmail;

                // The casts cannot fail here, because a null newsletter returned earlier.
                StackLayout_NewsletterSubscribed.IsVisible = (bool)newsletter;
                StackLayout_NewsletterNotSubscribed.IsVisible = !((bool)newsletter);

                if (avatarLink != null)
                {
                    // With caching off, the image is downloaded each time the source loads instead
                    // of being read from the cache.
                    Image_Avatar.Source = new UriImageSource { Uri = new Uri(avatarLink), CachingEnabled = false };
                }

                Button_RemoveAvatar.IsVisible = avatarLink != null;

                // Account activation
                StackLayout_AccountActivation.IsVisible = !isAccountActive;

                // Switches between the single add button and the change and remove buttons.
                UpdateAvatarStatus(avatarLink != null);

                // These run after the flags were set above, because each one reads HasPassword,
                // HasFacebook or HasApple.
                UpdateFacebookConnectionButtons();
                UpdateAppleIdConnectionButtons();
                UpdatePasswordControls();
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_GenericProfile, AppResources.Ok);
            }
        }

        /// <summary>
        /// Exactly one of the two password rows is visible, chosen by HasPassword.
        /// </summary>
        private void UpdatePasswordControls()
        {
            StackLayout_PasswordSet.IsVisible = HasPassword;
            StackLayout_PasswordNotSet.IsVisible = !HasPassword;
        }

        /// <summary>
        /// Shows the subscription end date when one is passed, otherwise the credit count.
        /// RetrieveUserData passes a date only for a subscription that is running now. The date is
        /// written as two-digit day, two-digit month and four-digit year, joined by the current
        /// culture's date separator, since '/' in a custom format stands for that separator.
        /// </summary>
        public void UpdateCredits(DateTime? subscriptionEndDate, int credits)
        {
            if (subscriptionEndDate != null)
                Label_CreditsOrSubscribedUntil.Text = String.Format(AppResources.SubscribedUntil, ((DateTime)subscriptionEndDate).ToString("dd/MM/yyyy"));
            else
                Label_CreditsOrSubscribedUntil.Text = String.Format(AppResources.AvailableCredits, credits);
        }

        /// <summary>
        /// Lets the player pick an image and uploads it as multipart form data along with the
        /// username and session id; the XAML wires both the add and the change buttons here. Only
        /// .png, .jpg and .jpeg are sent, matched after trimming and lower-casing the extension. So
        /// photo.JPG goes out as image/jpeg, while a .gif stops with a format alert before any
        /// request. The avatar on screen changes only after the server answers exactly ok.
        /// </summary>
        private async void Button_ChangeAvatar_Pressed(object sender, EventArgs e)
        {
            Plugin.Media.Abstractions.MediaFile file = await SydaRaUtils.PickImage();

            // A null file means the picker was dismissed; nothing changes.
            if (file == null)
                return;

            MultipartFormDataContent httpContent = new MultipartFormDataContent
            {
                { new StringContent(SydaRaSession.GetInstance().Username), "user" },
                { new StringContent(SydaRaSession.GetInstance().SessionId), "sid" }
            };

            var imageContent = new StreamContent(file.GetStream());
            string fileExtension = Path.GetExtension(file.Path).Trim().ToLower();
            switch (fileExtension)
            {
                case ".png":
                    imageContent.Headers.Add("Content-Type", "image/png");
                    break;
                case ".jpg":
                case ".jpeg":
                    imageContent.Headers.Add("Content-Type", "image/jpeg");
                    break;
                default:
                    imageContent.Dispose();
                    await DisplayAlert(AppResources.Error, AppResources.Err_AvatarFormat, AppResources.Ok);
                    return;
            }
            // The part is named avatar, with a file name of avatar plus the extension, for example
            // avatar.png.
            httpContent.Add(imageContent, "avatar", "avatar" + fileExtension);

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.PostAsync("https://www.trivia-backend.example/mobile/update_avatar.php", httpContent);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                // Any reply other than exactly ok is an error. Only its first token is looked at,
                // because both branches of the loop return.
                if (!responseString.Equals("ok"))
                {
                    string[] tokens = responseString.Split(';');

                    foreach (string token in tokens)
                    {
                        string[] tuple = token.Split('=');
                        if (tuple[0].Equals("ERR"))
                        {
                            string errMsg = AppResources.Err_Unknown;

                            switch (tuple[1])
                            {
                                case "filemissing":
                                    errMsg = AppResources.Err_AvatarUpload;
                                    break;
                                case "connection":
                                    errMsg = AppResources.Err_Connection;
                                    break;
                                case "session":
                                    errMsg = AppResources.Err_Session;
                                    break;
                                case "avatarformat":
                                    errMsg = AppResources.Err_AvatarFormat;
                                    break;
                                case "avatarsize":
                                    errMsg = AppResources.Err_InvalidAvatar;
                                    break;
                                case "avatarmove":
                                case "olddelete":
                                    errMsg = AppResources.Err_AvatarGeneric;
                                    break;
                            }

                            await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            return;
                        }
                        else
                        {
                            // A first token that is not ERR is logged and shown as a generic
                            // avatar error.
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(AppResources.Error, AppResources.Err_AvatarGeneric, AppResources.Ok);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SydaRaUtils.PrintStackTrace(ex);
                await DisplayAlert(AppResources.Error, AppResources.Err_AvatarGeneric, AppResources.Ok);
                return;
            }

            // The picture is shown from the local file rather than downloaded again. The factory
            // reopens the file's stream each time the image loads.
            Image_Avatar.Source = ImageSource.FromStream(() =>
            {
                return file.GetStream();
            });
            // Now that an avatar exists, the add button gives way to the change and remove
            // buttons.
            UpdateAvatarStatus(true);
            Button_RemoveAvatar.IsVisible = true;
        }

        /// <summary>
        /// Asks for confirmation, then asks the server to delete the avatar. On ok it restores the
        /// image captured at first appearance. Declining the confirmation leaves everything
        /// unchanged. This request names its session parameter sessionid instead of sid.
        /// </summary>
        private async void Button_RemoveAvatar_Pressed(object sender, EventArgs e)
        {
            bool confirmation = await DisplayAlert(AppResources.Confirm, AppResources.ConfirmRemoveAvatar, AppResources.Ok, AppResources.Cancel);

            if (!confirmation)
                return;

            // Unlike the other GET requests here, the '?' is part of the parameter string, not the
            // URL.
            string paramsStr = "?sessionid=" + SydaRaSession.GetInstance().SessionId +
                               "&user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username);

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/delete_avatar.php" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                // Same reply handling as the upload: exactly ok succeeds, otherwise the first
                // token picks the alert.
                if (!responseString.Equals("ok"))
                {
                    string[] tokens = responseString.Split(';');

                    foreach (string token in tokens)
                    {
                        string[] tuple = token.Split('=');
                        if (tuple[0].Equals("ERR"))
                        {
                            string errMsg = AppResources.Err_Unknown;

                            switch (tuple[1])
                            {
                                case "connection":
                                    errMsg = AppResources.Err_Connection;
                                    break;
                                case "session":
                                    errMsg = AppResources.Err_Session;
                                    break;
                                // A missing avatar and a failed delete both map to the generic
                                // delete message.
                                case "noavatar":
                                case "olddelete":
                                    errMsg = AppResources.Err_AvatarDeleteGeneric;
                                    break;
                            }

                            await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            return;
                        }
                        else
                        {
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(AppResources.Error, AppResources.Err_AvatarDeleteGeneric, AppResources.Ok);
                            return;
                        }
                    }
                }

                // Restores the source captured in OnPageAppearing.
                Image_Avatar.Source = defaultAvatarImageSource;
                UpdateAvatarStatus(false);
                Button_RemoveAvatar.IsVisible = false;
            }
            catch (Exception ex)
            {
                // On an exception the profile page is popped first, and the alert is shown
                // afterwards.
                SydaRaUtils.PrintStackTrace(ex);
                await Navigation.PopAsync();
                await DisplayAlert(AppResources.Error, AppResources.Err_AvatarDeleteGeneric, AppResources.Ok);
            }
        }

        /// <summary>
        /// Asks the server to unlink Facebook. Tokens other than ERR, including ok and empty ones,
        /// are skipped, so any reply without an ERR token counts as success and clears HasFacebook.
        /// The server may refuse with password or noalternative, and each of these has its own
        /// message.
        /// </summary>
        private async void Button_DisconnectFacebookProfile_Pressed(object sender, EventArgs e)
        {
            string paramsStr = "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                               "&sid=" + SydaRaSession.GetInstance().SessionId;

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/remove_facebook_connection.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                foreach (string token in tokens)
                {
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        case "ok":
                            break;

                        case "ERR":
                            {
                                string errMsg;

                                switch (tuple[1])
                                {
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        break;

                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        break;

                                    case "password":
                                        errMsg = AppResources.Err_FacebookRemovalWithoutPassword;
                                        break;

                                    case "noalternative":
                                        errMsg = AppResources.Err_FacebookRemovalWithoutAlternative;
                                        break;

                                    default:
                                        errMsg = AppResources.Err_Unknown;
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;

                        default:
                            break;
                    }
                }

                // The visibility helpers re-read the flags, so the flag has to change before they
                // run.
                HasFacebook = false;
                UpdatePasswordControls();
                UpdateFacebookConnectionButtons();
                UpdateAppleIdConnectionButtons();
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_GenericDisconnectFacebook, AppResources.Ok);
            }
        }

        /// <summary>
        /// Chooses between the connected and not-connected Facebook rows. On iOS it does nothing,
        /// which keeps the row hidden by OnPageAppearing. When Facebook is linked, the unlink
        /// button appears only if a password or an Apple ID remains for signing in. For example,
        /// HasPassword false and HasApple false shows Connected with no button.
        /// </summary>
        private void UpdateFacebookConnectionButtons()
        {
            if (Device.RuntimePlatform == Device.iOS)
                return;

            if (!HasFacebook)
            {
                StackLayout_FacebookConnected.IsVisible = false;
                StackLayout_FacebookNotConnected.IsVisible = true;
                Button_DisconnectFacebookProfile.IsVisible = false;
            }
            else
            {
                StackLayout_FacebookConnected.IsVisible = true;
                StackLayout_FacebookNotConnected.IsVisible = false;
                Button_DisconnectFacebookProfile.IsVisible = HasPassword || HasApple;
            }
        }

        /// <summary>
        /// Chooses between the connected and not-connected Apple ID rows. When an Apple ID is
        /// linked, the unlink button appears only if a password or Facebook remains for signing in.
        /// </summary>
        private void UpdateAppleIdConnectionButtons()
        {
            StackLayout_AppleIdConnected.IsVisible = HasApple;
            StackLayout_AppleIdNotConnected.IsVisible = !HasApple;
            Button_DisconnectAppleId.IsVisible = HasApple && (HasPassword || HasFacebook);
        }

        /// <summary>
        /// Asks whether to use the Facebook profile picture, signs in with Facebook asking for the
        /// email permission, then sends the Facebook user id and token to the server to link them
        /// to this account. The answer to the picture question is sent as yes or no. A cancelled
        /// sign-in shows nothing; an unauthorized result and every other failure show their own
        /// alerts.
        /// </summary>
        private async void Button_ConnectFacebookProfile_Pressed(object sender, EventArgs e)
        {
            bool useProfilePicture = await DisplayAlert(AppResources.UseFacebookProfilePictureInGame_ShortVersion,
                                 AppResources.UseFacebookProfilePictureInGame_LongVersion, AppResources.Yes, AppResources.No);


            // Set only by an ok token. Without one the link is reported as failed, even when no
            // ERR came back.
            bool success = false;

            var facebookResult = await CrossFacebookClient.Current.LoginAsync(new string[] { "email" });
            switch (facebookResult.Status)
            {
                case FacebookActionStatus.Completed:

                    try
                    {
                        var client = new HttpClient();
                        // The id and token come from the plugin's active session after the
                        // completed login.
                        HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/connect_facebook.php"
                                                        + "?username=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username)
                                                        + "&sid=" + SydaRaSession.GetInstance().SessionId
                                                        + "&useprofilepicture=" + (useProfilePicture ? "yes" : "no")
                                                        + "&facebookid=" + CrossFacebookClient.Current.ActiveUserId
                                                        + "&token=" + CrossFacebookClient.Current.ActiveToken);
                        string responseString = await response.Content.ReadAsStringAsync();

                        responseString = responseString.Replace("\n", "");
                        string[] tokens = responseString.Split(';');

                        foreach (string token in tokens)
                        {
                            string[] tuple = token.Split('=');
                            switch (tuple[0])
                            {
                                case "ERR":
                                    // Codes that are not listed keep the unknown-error message.
                                    string errMsg = AppResources.Err_Unknown;

                                    switch (tuple[1])
                                    {
                                        case "connection":
                                            errMsg = AppResources.Err_Connection;
                                            break;
                                        case "session":
                                            errMsg = AppResources.Err_Session;
                                            break;
                                        case "facebookIdAlreadyUsed":
                                            errMsg = AppResources.Err_FacebookAlreadyUsed;
                                            break;
                                        case "facebookIdMismatch":
                                            errMsg = AppResources.Err_FacebookIdMismatch;
                                            break;
                                        case "insert":
                                            errMsg = AppResources.Err_GenericSignUp;
                                            break;

                                    }
                                    await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                                    return;

                                // An ok token may carry the avatar link as its value, as in
                                // ok=link, and the link is used only if the player chose the
                                // Facebook picture. A bare ok splits into a single element, which
                                // the length check covers.
                                case "ok":
                                    if (useProfilePicture && tuple.Length > 1)
                                    {
                                        Image_Avatar.Source = new UriImageSource { Uri = new Uri(tuple[1]), CachingEnabled = false };
                                        UpdateAvatarStatus(true);
                                    }
                                    success = true;
                                    break;

                                // Unexpected tokens are logged but do not stop the loop, so a
                                // later ok still counts.
                                default:
                                    Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                                    break;
                            }
                        }

                        if (!success)
                        {
                            await DisplayAlert(AppResources.Error, AppResources.Err_FacebookConnection, AppResources.Ok);
                            return;
                        }

                        // Linking changes which unlink controls show, so all three helpers run
                        // after the flag is set.
                        HasFacebook = true;
                        UpdatePasswordControls();
                        UpdateFacebookConnectionButtons();
                        UpdateAppleIdConnectionButtons();
                    }
                    catch (Exception exc)
                    {
                        SydaRaUtils.PrintStackTrace(exc);
                        await DisplayAlert(AppResources.Error, AppResources.Err_FacebookConnection, AppResources.Ok);
                        return;
                    }

                    break;

                case FacebookActionStatus.Unauthorized:
                    await DisplayAlert(AppResources.Error, AppResources.Err_Facebook_Unauthorized, AppResources.Ok);
                    break;

                case FacebookActionStatus.Canceled:
                    break;

                case FacebookActionStatus.Error:
                default:
                    await DisplayAlert(AppResources.Error, AppResources.Err_GenericSignUp, AppResources.Ok);
                    break;
            }
        }

        /// <summary>
        /// Prompts for a new username, checks it locally, then sends it to the server; on ok it
        /// updates both the session and the page title. The input is trimmed first, so '  abc '
        /// becomes abc, three characters, and is refused as shorter than 4. Names of 21 characters
        /// or more are refused as too long, so lengths 4 to 20 pass. The comparison with the
        /// current name is case-sensitive, so a change of letter case alone reaches the server.
        /// </summary>
        private async void Button_ChangeUsername_Pressed(object sender, EventArgs e)
        {
            // A max length of -1 leaves the entry unlimited; the length limits are checked after
            // trimming.
            string newUsername = await DisplayPromptAsync(AppResources.NewUsernameTitle, AppResources.NewUsernameQuestion, "OK", "Cancel", null, -1, Keyboard.Plain, "");

            // A null result means the prompt was cancelled.
            if (newUsername == null)
                return;

            newUsername = newUsername.Trim();

            if (newUsername.Equals(SydaRaSession.GetInstance().Username))
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_MustProvideDifferentUsername, AppResources.Ok);
                return;
            }

            if (newUsername.Length < App.MIN_USERNAME_LENGTH)
            {
                await DisplayAlert(AppResources.Error, string.Format(AppResources.Err_UsernameTooShort, App.MIN_USERNAME_LENGTH), AppResources.Ok);
                return;
            }

            if (newUsername.Length > App.MAX_USERNAME_LENGTH)
            {
                await DisplayAlert(AppResources.Error, string.Format(AppResources.Err_UsernameTooLong, App.MAX_USERNAME_LENGTH), AppResources.Ok);
                return;
            }

            // The new name is passed through StringToHex rather than URL-encoded.
            string paramsStr = "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                               "&sid=" + SydaRaSession.GetInstance().SessionId +
                               "&newuser=" + SydaRaUtils.StringToHex(newUsername);

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/update_username.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                // The first token that is neither ERR nor ok, including an empty one, ends the
                // loop with the generic error.
                foreach (string token in tokens)
                {
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        case "ERR":
                            {
                                string errMsg = AppResources.Err_Unknown;

                                switch (tuple[1])
                                {
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        break;
                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        break;
                                    case "same":
                                        errMsg = AppResources.Err_MustProvideDifferentUsername;
                                        break;
                                    case "used":
                                        errMsg = AppResources.Err_UsernameNotAvailable;
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;

                        case "ok":
                            // The session keeps the new name, so later requests from this page
                            // send it.
                            SydaRaSession.GetInstance().Username = newUsername;
                            Title = String.Format(AppResources.Title_ProfilePage, SydaRaSession.GetInstance().Username);
                            break;

                        default:
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(AppResources.Error, AppResources.Err_UpdateUsernameGeneric, AppResources.Ok);
                            return;
                    }
                }
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_UpdateUsernameGeneric, AppResources.Ok);
            }
        }

        /// <summary>
        /// Shared by the subscribe and unsubscribe buttons. It sends 1 or 0 and swaps the two
        /// newsletter rows only when the server answers ok, so a failed request leaves the current
        /// row showing.
        /// </summary>
        private async Task ChangeNewsletterSubscription(bool subscribe)
        {
            string paramsStr = "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                               "&sid=" + SydaRaSession.GetInstance().SessionId +
                               "&newsletter=" + (subscribe ? "1" : "0");

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/update_newsletter.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                foreach (string token in tokens)
                {
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        case "ERR":
                            {
                                string errMsg = AppResources.Err_Unknown;

                                switch (tuple[1])
                                {
                                    // An invalid value and an unchanged setting both show the
                                    // generic newsletter message.
                                    case "value":
                                        errMsg = AppResources.Err_NewsletterUpdateGeneric;
                                        break;
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        break;
                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        break;
                                    case "same":
                                        errMsg = AppResources.Err_NewsletterUpdateGeneric;
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;

                        case "ok":
                            StackLayout_NewsletterSubscribed.IsVisible = subscribe;
                            StackLayout_NewsletterNotSubscribed.IsVisible = !subscribe;
                            break;

                        default:
                            // Like the other handlers, the first unexpected token, including an
                            // empty one, is logged and ends the loop.
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(AppResources.Error, AppResources.Err_NewsletterUpdateGeneric, AppResources.Ok);
                            return;
                    }
                }
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_NewsletterUpdateGeneric, AppResources.Ok);
            }
        }

        private async void Button_SubscribeNewsletter_Pressed(object sender, EventArgs e)
        {
            await ChangeNewsletterSubscription(true);
        }

        private async void Button_UnsubscribeNewsletter_Pressed(object sender, EventArgs e)
        {
            await ChangeNewsletterSubscription(false);
        }

        /// <summary>
        /// Prompts for a new address prefilled with the stored one, checks it locally and then asks
        /// for the password in a popup. The address is refused when it is empty after trimming,
        /// when IsValidEmail rejects it, or when it exactly equals StoredEmail. The server request
        /// itself happens in CompleteUpdateEmail, once the popup reports a password.
        /// </summary>
        private async void Button_UpdateEmail_Pressed(object sender, EventArgs e)
        {
            string newEmail = await DisplayPromptAsync(AppResources.SetEmail, AppResources.SetEmail_Message,
                                                       AppResources.Ok, AppResources.Cancel, null, -1, Keyboard.Email, StoredEmail);

            if (newEmail == null)
                return;

            newEmail = newEmail.Trim();
            if (newEmail.Length == 0)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_MissingEmail, AppResources.Ok);
                return;
            }

            if (!SydaRaUtils.IsValidEmail(newEmail))
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_InvalidEmail, AppResources.Ok);
                return;
            }

            if (StoredEmail.Equals(newEmail))
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_SameEmail, AppResources.Ok);
                return;
            }

            // Kept in a field, because the popup callback receives only the password.
            PendingEmail = newEmail;
            // The popup owns the next step: it calls CompleteUpdateEmail with the password, or
            // CancelUpdateEmail.
            var passwordProvidePopup = new PasswordPopupView(CompleteUpdateEmail, CancelUpdateEmail);
            await PopupNavigation.Instance.PushAsync(passwordProvidePopup);
        }

        /// <summary>
        /// Sends the pending address along with a timed password hash. The hash is GetHash applied
        /// to the timestamp string followed by the lower-cased GetHash of the password, and the
        /// result is lower-cased. For a timestamp of 1000, the hashed input is 1000 followed by the
        /// password's lower-cased hash. The plain password is not sent; the timestamp goes along
        /// with the hash.
        /// </summary>
        private async void CompleteUpdateEmail(string password)
        {
            // A null password ends the flow without a request and leaves the popup as it is.
            if (password == null)
                return;

            // The timestamp comes from the device clock here; account deletion uses the server's
            // time instead.
            string time = SydaRaUtils.GetUnixTimestamp().ToString();
            string passwordHash = SydaRaUtils.GetHash(time + SydaRaUtils.GetHash(password).ToLower()).ToLower();
            // Read once, so the address sent and the address stored on success are the same.
            string email = PendingEmail;

            string paramsStr = "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                              "&sid=" + SydaRaSession.GetInstance().SessionId +
                              "&email=" + SydaRaUtils.StringToHex(email) +
                              "&time=" + time +
                              "&hash=" + passwordHash;

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/update_email.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                foreach (string token in tokens)
                {
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        case "ERR":
                            {
                                string errMsg = AppResources.Err_Unknown;
                                // Connection, session and invalid-address errors close the popup
                                // and restore the label. A wrong password or a banned address
                                // keeps the popup open so the player can try again.
                                switch (tuple[1])
                                {
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        CancelUpdateEmail();
                                        break;
                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        CancelUpdateEmail();
                                        break;
                                    // An unchanged address closes the popup without an alert.
                                    case "same":
                                        CancelUpdateEmail();
                                        return;
                                    case "invalidemail":
                                        errMsg = AppResources.Err_InvalidEmail;
                                        CancelUpdateEmail();
                                        break;
                                    case "password":
                                        errMsg = AppResources.Err_PasswordWrong;
                                        break;
                                    case "bannedEmail":
                                        errMsg = AppResources.Err_EmailUpdateBannedEmail;
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;

                        // StoredEmail changes only here; the popup closes after the label shows
                        // the new address.
                        case "ok":
                            StoredEmail = email;
                            Label_EmailAddress_Value.Text = email;
                            await PopupNavigation.Instance.PopAsync();
                            break;

                        default:
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            CancelUpdateEmail();
                            await DisplayAlert(AppResources.Error, AppResources.Err_UpdateEmailGeneric, AppResources.Ok);
                            return;
                    }
                }
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_UpdateEmailGeneric, AppResources.Ok);
            }
        }

        /// <summary>
        /// Closes the top popup and puts the stored address back on the label.
        /// </summary>
        private async void CancelUpdateEmail()
        {
            await PopupNavigation.Instance.PopAsync();
            Label_EmailAddress_Value.Text = StoredEmail;
        }

        /// <summary>
        /// While any popup is open, the hardware back button closes every popup and is consumed, so
        /// the profile page stays. Only when no popup is open does back leave the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // If the popup stack is not empty, let it close first
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                // Not awaited, because this override has to return its result synchronously.
                PopupNavigation.Instance.PopAllAsync();
                return true;
            }

            // Otherwise, use default behavior (close the page)
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Opens the password popup for an account without a password; CompleteSetPassword makes
        /// the request. The helpers below run as soon as the push completes.
        /// </summary>
        private async void Button_SetPassword_Pressed(object sender, EventArgs e)
        {
            var changePasswordPopup = new ChangePasswordPopupView(CompleteSetPassword, CancelSetPassword);
            await PopupNavigation.Instance.PushAsync(changePasswordPopup);

            UpdatePasswordControls();
            UpdateFacebookConnectionButtons();
            UpdateAppleIdConnectionButtons();
        }

        /// <summary>
        /// Opens the same popup type as setting a password, wired to callbacks that receive both
        /// the old and the new password.
        /// </summary>
        private async void Button_ChangePassword_Pressed(object sender, EventArgs e)
        {
            var changePasswordPopup = new ChangePasswordPopupView(CompleteChangePassword, CancelChangePassword);
            await PopupNavigation.Instance.PushAsync(changePasswordPopup);
        }

        /// <summary>
        /// Creates a first password by sending the lower-cased GetHash of the new password, with no
        /// timestamp. On ok it closes the popup, sets HasPassword and shows the defined-password
        /// row.
        /// </summary>
        private async void CompleteSetPassword(string newPassword)
        {
            string paramsStr =  "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                            "&sid=" + SydaRaSession.GetInstance().SessionId +
                            "&hash=" + SydaRaUtils.GetHash(newPassword).ToLower();

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/create_password.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                foreach (string token in tokens)
                {
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        case "ERR":
                            {
                                string errMsg = AppResources.Err_Unknown;
                                // Connection, session and already-has-password errors close the
                                // popup before the alert; other codes keep it open.
                                switch (tuple[1])
                                {
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        CancelChangePassword();
                                        break;
                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        CancelChangePassword();
                                        break;
                                    case "haspassword":
                                        errMsg = AppResources.Err_SetPasswordGeneric;
                                        CancelChangePassword();
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;

                        case "ok":
                            await PopupNavigation.Instance.PopAsync();
                            HasPassword = true;
                            UpdatePasswordControls();
                            break;

                        default:
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            CancelUpdateEmail();
                            await DisplayAlert(AppResources.Error, AppResources.Err_SetPasswordGeneric, AppResources.Ok);
                            return;
                    }
                }
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_SetPasswordGeneric, AppResources.Ok);
            }
        }

        /// <summary>
        /// Closes the password popup without sending anything.
        /// </summary>
        private async void CancelSetPassword()
        {
            await PopupNavigation.Instance.PopAsync();
        }


        /// <summary>
        /// Changes the password. The old password is sent as a timed hash built the same way as in
        /// the email update, while the new one is sent as its lower-cased GetHash alone. The popup
        /// stays open until the reply: ok closes it and leaves the controls as they are, since the
        /// row already shows a defined password; a wrong old password keeps it open.
        /// </summary>
        private async void CompleteChangePassword(string oldPassword, string newPassword)
        {
            string time = SydaRaUtils.GetUnixTimestamp().ToString();
            string oldPasswordHash = SydaRaUtils.GetHash(time + SydaRaUtils.GetHash(oldPassword).ToLower()).ToLower();
            string paramsStr =  "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                            "&sid=" + SydaRaSession.GetInstance().SessionId +
                            "&time=" + time +
                            "&oldhash=" + oldPasswordHash +
                            "&newhash=" + SydaRaUtils.GetHash(newPassword).ToLower();

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/update_password.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                foreach (string token in tokens)
                {
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        case "ERR":
                            {
                                string errMsg = AppResources.Err_Unknown;

                                // Codes that are not listed keep the unknown-error message.
                                switch (tuple[1])
                                {
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        CancelChangePassword();
                                        break;
                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        CancelChangePassword();
                                        break;
                                    case "same":
                                        CancelChangePassword();
                                        break;
                                    case "password":
                                        errMsg = AppResources.Err_PasswordWrong;
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;

                        case "ok":
                            await PopupNavigation.Instance.PopAsync();
                            break;

                        default:
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            CancelUpdateEmail();
                            await DisplayAlert(AppResources.Error, AppResources.Err_UpdatePasswordGeneric, AppResources.Ok);
                            return;
                    }
                }
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_UpdatePasswordGeneric, AppResources.Ok);
            }
        }

        /// <summary>
        /// Closes the top popup; the change flow calls it on connection and session errors.
        /// </summary>
        private async void CancelChangePassword()
        {
            await PopupNavigation.Instance.PopAsync();
        }

        /// <summary>
        /// The add button shows only without an avatar; the change and remove buttons show only
        /// with one.
        /// </summary>
        private void UpdateAvatarStatus(bool hasAvatar)
        {
            Button_AddAvatar.IsVisible = !hasAvatar;
            Button_ChangeAvatar.IsVisible = hasAvatar;
            Button_RemoveAvatar.IsVisible = hasAvatar;
        }

        /// <summary>
        /// Asks the server to unlink the Apple ID and handles the reply like the Facebook unlink:
        /// any reply without an ERR token counts as success. The raw reply is also written to the
        /// console. noalternative gets its own message; applesub and unknown codes show the unknown
        /// error.
        /// </summary>
        private async void Button_DisconnectAppleId_Pressed(object sender, EventArgs e)
        {
            string paramsStr = "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                               "&sid=" + SydaRaSession.GetInstance().SessionId;

            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/remove_apple_connection.php?" + paramsStr);
                string responseString = await response.Content.ReadAsStringAsync();
                Console.WriteLine(responseString);
                responseString = responseString.Replace("\n", "");
                string[] tokens = responseString.Split(';');

                foreach (string token in tokens)
                {
                    string[] tuple = token.Split('=');
                    switch (tuple[0])
                    {
                        case "ok":
                            break;

                        case "ERR":
                            {
                                string errMsg;

                                switch (tuple[1])
                                {
                                    case "connection":
                                        errMsg = AppResources.Err_Connection;
                                        break;

                                    case "session":
                                        errMsg = AppResources.Err_Session;
                                        break;

                                    case "noalternative":
                                        errMsg = AppResources.Err_AppleIdRemovalWithoutAlternative;
                                        break;

                                    case "applesub":
                                    default:
                                        errMsg = AppResources.Err_Unknown;
                                        break;
                                }

                                await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            }
                            return;
                    }
                }

                // Clearing HasApple can hide the Facebook unlink button when no password remains.
                HasApple = false;
                UpdatePasswordControls();
                UpdateFacebookConnectionButtons();
                UpdateAppleIdConnectionButtons();
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_GenericDisconnectApple, AppResources.Ok);
            }
        }

        /// <summary>
        /// Links an Apple ID through the app's sign-in service, using the session's username and
        /// id. Failures are reported through App.SetPendingAlert rather than as an alert on this
        /// page. When the service throws, its message is looked up as a resource key in the current
        /// UI culture. A message equal to an existing resource name shows that localized text; any
        /// other message falls back to the generic sign-up error.
        /// </summary>
        private async void Button_ConnectAppleId_Pressed(object sender, EventArgs e)
        {
            try
            {
                bool success = await App.appleSignInService.AddAppleIdAsync(SydaRaSession.GetInstance().Username, SydaRaSession.GetInstance().SessionId);
                if (success)
                {
                    HasApple = true;
                    UpdatePasswordControls();
                    UpdateFacebookConnectionButtons();
                    UpdateAppleIdConnectionButtons();
                    return;
                }

                App.SetPendingAlert(new AlertData(AppResources.Error, AppResources.Err_GenericSignUp, AppResources.Ok));
            }
            catch (Exception exc)
            {
                string errMsg = AppResources.ResourceManager.GetString(exc.Message, CultureInfo.CurrentUICulture);
                if (errMsg == null)
                {
                    errMsg = AppResources.Err_GenericSignUp;
                }

                App.SetPendingAlert(new AlertData(AppResources.Error, errMsg, AppResources.Ok));
            }
        }

        /// <summary>
        /// Asks the server to send the activation code again, in the device's UI language given as
        /// a lower-cased two-letter code such as en. Unlike the other handlers, the reply is
        /// compared whole, without splitting or removing newlines, so only an exact word matches.
        /// request and session both show the session error; notfound, anything else and a failed
        /// request show the generic message.
        /// </summary>
        private async void Button_ActivateAccount_Pressed(object sender, EventArgs e)
        {
            string urlParams =  "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                                "&sid=" + SydaRaSession.GetInstance().SessionId +
                                "&language=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();

            // Contact server
            string responseString;
            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://www.trivia-backend.example/mobile/resend_activation_code.php?" + urlParams);
                responseString = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_ResendActivationGeneric, AppResources.Ok);
                return;
            }
            switch (responseString)
            {
                case "request":
                    await DisplayAlert(AppResources.Error, AppResources.Err_Session, AppResources.Ok);
                    break;
                case "session":
                    await DisplayAlert(AppResources.Error, AppResources.Err_Session, AppResources.Ok);
                    break;
                case "connection":
                    await DisplayAlert(AppResources.Error, AppResources.Err_Connection, AppResources.Ok);
                    break;
                case "toomany":
                    await DisplayAlert(AppResources.Error, AppResources.Err_TooManyResendActivationRequests, AppResources.Ok);
                    break;
                case "ok":
                    await DisplayAlert(AppResources.ActivationCodeResentTitle, AppResources.ActivationCodeResentMessage, AppResources.Ok);
                    break;
                case "notfound":
                default:
                    await DisplayAlert(AppResources.Error, AppResources.Err_ResendActivationGeneric, AppResources.Ok);
                    break;
            }
        }

        /// <summary>
        /// First step of account deletion: asks the server whether the account may be deleted, and
        /// opens the confirmation popup only when the reply is exactly ok. Refusals such as unused
        /// packages or an active user get their own messages. The popup then calls
        /// CompleteUserDeletion with the password, or CancelUserDeletion.
        /// </summary>
        private async void Button_DeleteAccount_Pressed(object sender, EventArgs e)
        {
            var httpContent = new MultipartFormDataContent
            {
                { new StringContent(SydaRaSession.GetInstance().Username), "user" },
                { new StringContent(SydaRaSession.GetInstance().SessionId), "sid" }
            };

            // Validate credentials / conditions
            try
            {
                var client = new HttpClient();
                // Posted as multipart form data rather than a query string, like the avatar
                // upload.
                HttpResponseMessage response = await client.PostAsync("https://www.trivia-backend.example/mobile/check_delete_account.php", httpContent);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                if (!responseString.Equals("ok"))
                {
                    string[] tokens = responseString.Split(';');

                    foreach (string token in tokens)
                    {
                        string[] tuple = token.Split('=');
                        // Only the first token is looked at, because both branches return.
                        if (tuple[0].Equals("ERR"))
                        {
                            string errMsg = AppResources.Err_Unknown;

                            switch (tuple[1])
                            {
                                case "session":
                                    errMsg = AppResources.Err_Session;
                                    break;
                                case "unusedpackages":
                                    errMsg = AppResources.Err_UnusedPackages;
                                    break;
                                case "activeuser":
                                    errMsg = AppResources.Err_ActiveUser;
                                    break;
                            }

                            await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            return;
                        }
                        else
                        {
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(AppResources.Error, AppResources.Err_DeleteGeneric, AppResources.Ok);
                            return;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                SydaRaUtils.PrintStackTrace(exc);
                await DisplayAlert(AppResources.Error, AppResources.Err_DeleteGeneric, AppResources.Ok);
                return;
            }

            var userDeletionView = new UserDeletionView(CompleteUserDeletion, CancelUserDeletion);
            // Reached only after the server allowed deletion.
            await PopupNavigation.Instance.PushAsync(userDeletionView);
        }

        /// <summary>
        /// Second step of deletion. It first fetches the server's time from time.php, so the
        /// password hash below uses that time rather than the device clock. It then posts the
        /// username, session id, time, language code and hash. The hash has the same shape as in
        /// the email update: GetHash of the time followed by the lower-cased GetHash of the
        /// password, with the result lower-cased. On an error the popup stays open; only success
        /// closes every popup.
        /// </summary>
        private async void CompleteUserDeletion(string password)
        {
            int time = 0;

            var httpContent = new MultipartFormDataContent
            {
                { new StringContent(SydaRaUtils.getTimeAPIKey()), "key" },
            };

            // Get time from server
            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.PostAsync("https://www.trivia-backend.example/mobile/time.php", httpContent);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");
                // A reply that is not a plain integer throws here and ends the deletion with the
                // generic error, before the delete request is sent.
                time = Int32.Parse(responseString);
            }
            catch (Exception exc)
            {
                SydaRaUtils.PrintStackTrace(exc);
                await DisplayAlert(AppResources.Error, AppResources.Err_DeleteGeneric, AppResources.Ok);
                return;
            }

            httpContent = new MultipartFormDataContent
            {
                { new StringContent(SydaRaSession.GetInstance().Username), "user" },
                { new StringContent(SydaRaSession.GetInstance().SessionId), "sid" },
                { new StringContent(time+""), "time" },
                { new StringContent(SydaRaUtils.getLanguageCode()), "language" },
                { new StringContent(SydaRaUtils.GetHash(time + SydaRaUtils.GetHash(password).ToLower()).ToLower()), "passHash" },
            };

            // Validate again and delete account if conditions are met
            try
            {
                var client = new HttpClient();
                HttpResponseMessage response = await client.PostAsync("https://www.trivia-backend.example/mobile/delete_account.php", httpContent);
                string responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                if (!responseString.Equals("ok"))
                {
                    string[] tokens = responseString.Split(';');

                    foreach (string token in tokens)
                    {
                        string[] tuple = token.Split('=');
                        if (tuple[0].Equals("ERR"))
                        {
                            string errMsg = AppResources.Err_Unknown;

                            switch (tuple[1])
                            {
                                case "session":
                                    errMsg = AppResources.Err_Session;
                                    break;
                                case "connection":
                                    errMsg = AppResources.Err_Connection;
                                    break;
                                case "unusedpackages":
                                    errMsg = AppResources.Err_UnusedPackages;
                                    break;
                                case "activeuser":
                                    errMsg = AppResources.Err_ActiveUser;
                                    break;
                                // A wrong password leaves the popup open for another attempt.
                                case "password":
                                    errMsg = AppResources.Err_PasswordWrong;
                                    break;
                                case "delete":
                                    errMsg = AppResources.Err_DeleteGeneric;
                                    break;
                            }

                            await DisplayAlert(AppResources.Error, errMsg, AppResources.Ok);
                            return;
                        }
                        else
                        {
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(AppResources.Error, AppResources.Err_DeleteGeneric, AppResources.Ok);
                            return;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                SydaRaUtils.PrintStackTrace(exc);
                await DisplayAlert(AppResources.Error, AppResources.Err_DeleteGeneric, AppResources.Ok);
                return;
            }

            // After this alert the session is closed and Facebook is signed out. Then every popup
            // and every page above the root are removed.
            await DisplayAlert(AppResources.Confirm, AppResources.UserDeletionCompleted, AppResources.Ok);

            // Logout from everything
            await SydaRaSession.GetInstance().CloseSession();
            CrossFacebookClient.Current.Logout();

            await PopupNavigation.Instance.PopAllAsync();
            await Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Closes the confirmation popup; nothing is sent to the server.
        /// </summary>
        private async void CancelUserDeletion()
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
