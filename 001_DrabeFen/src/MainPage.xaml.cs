/*
 * Runs the app's start screen: it switches between logged-in and logged-out layouts and starts
 * email, Facebook and Apple login and sign-up, party join by typed code or scanned QR code, and
 * logout. The constructor hooks OnPageAppearing to the application-wide PageAppearing event, so
 * that handler runs whenever any page appears. Each time, it runs a one-time version check, hides
 * the Facebook and QR controls on iOS, refreshes the layout, and then acts on any pending alert or
 * pending page held by App. Facebook login and party join both send an HTTP GET and parse a reply
 * of the form key=value;key=value. A parsed session is stored in the SydaRaSession singleton,
 * which UpdatePageData reads to choose what to show.
 */
using Plugin.FacebookClient;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using DrabeFen.Data;
using DrabeFen.Pages;
using DrabeFen.Resx;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace DrabeFen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(false)]
    public partial class MainPage : ContentPage
    {
        private const bool DEACTIVATE_FACEBOOK_ON_IOS = true;
        private const bool DEACTIVATE_QR_CODE_ON_IOS = true;

        public MainPage()
        {
            InitializeComponent();

            // The subscription is on the Application, not this page, so pushing or popping any
            // page runs OnPageAppearing again.
            Xamarin.Forms.Application.Current.PageAppearing += OnPageAppearing;

            // Add gesture recognizer to QRCode button
            var gesture = new TapGestureRecognizer();
            // The tap gesture is what opens the camera permission check and the QR scanner from
            // the image.
            gesture.Tapped += ImageButton_QRCode_Pressed;
            ImageButton_QRCode.GestureRecognizers.Add(gesture);
        }

        /// <summary>
        /// Fetches the newest version for this platform and compares it with the running assembly's
        /// version, offering the matching store page when the remote one is higher. Network, parse
        /// and browser failures are all caught and only logged, so the caller never sees an
        /// exception.
        /// </summary>
        private async Task CheckUpdates()
        {
            // Check for new version
            try
            {
                using var http = new System.Net.Http.HttpClient();
                var response = await http.GetAsync("https://www.triviahost.example/mobile/get_app_version.php?device=" + (Device.RuntimePlatform == "iOS" ? "ios" : "android"));
                var responseString = await response.Content.ReadAsStringAsync();

                // The body is expected to hold just a version string. The newline is stripped
                // because Version.Parse rejects it, for example "2.1.0\n" becomes "2.1.0".
                responseString = responseString.Replace("\n", "");
                var versionRemote = Version.Parse(responseString);
                var versionLocal = Assembly.GetExecutingAssembly().GetName().Version;
                if (versionLocal < versionRemote)
                {
                    var alert = await DisplayAlert(AppResources.NewVersionAvailableTitle, AppResources.NewVersionAvailableMessage, AppResources.Ok, AppResources.Cancel);
                    if (alert)
                    {
                        var url = new Uri("https://play.google.com/store/apps/details?id=PLAY_STORE_APP_ID");
                        if (Device.RuntimePlatform == "iOS")
                        {
                            url = new Uri("https://apps.apple.com/app/APP_STORE_APP_NAME/idAPP_STORE_APP_ID");
                        }

                        await Browser.OpenAsync(url);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed checking app version: " + e.Message);
            }
        }

        /// <summary>
        /// Handles PageAppearing for every page in the app, so each step here runs on each
        /// navigation, not only when this page shows.
        /// </summary>
        public async void OnPageAppearing(object sender, Page e)
        {
            if (!App.IsUpdateCheckPerformed())
            {
                // The flag is set before the await, so another appearance while the request is
                // pending finds it set and does not start a second check.
                App.SetUpdateCheckPerformed();
                await CheckUpdates();
            }

            if (Device.RuntimePlatform == "iOS")
            {
                Button_FacebookLogin.IsVisible = false;
                Button_FacebookSignUp.IsVisible = false;
            }

            if (Device.RuntimePlatform == "iOS")
            {
                ImageButton_QRCode.IsVisible = false;
            }

            // Refreshing here lets logins and logouts done on other pages show up once navigation
            // returns.
            this.UpdatePageData();

            // Other code can queue one alert in App. It is shown on the next appearance and then
            // cleared, so it appears once.
            AlertData pendingAlert = App.GetPendingAlert();
            if (pendingAlert != null)
            {
                await DisplayAlert(pendingAlert.title, pendingAlert.message, pendingAlert.cancel);
                App.ResetPendingAlert();
            }

            Type type = App.GetPendingPageType();
            // The pending type is cleared before navigating, because PushAsync raises
            // PageAppearing again. Without the reset, that nested call would push the same page
            // once more.
            App.ResetPendingPageType();
            if (type != null)
            {
                await Navigation.PopToRootAsync();
                // The type must have a public parameterless constructor and derive from
                // ContentPage. Otherwise the cast yields null.
                await Navigation.PushAsync(Activator.CreateInstance(type) as ContentPage);
                App.ResetPendingPageType();
            }

        }

        /// <summary>
        /// Called from outside once data is ready. It refreshes the view and, when the session
        /// already holds a party, opens the remote page straight away.
        /// </summary>
        public void DataLoaded()
        {
            this.UpdatePageData();
            SydaRaSession session = SydaRaSession.GetInstance();
            if (session.PartySession != null)
            {
                SydaRaUtils.OpenRemotePage();
            }
        }

        /// <summary>
        /// Shows exactly one of the two layouts based on whether a session is open. The logged-in
        /// title formats the stored username into the resource string.
        /// </summary>
        private void UpdatePageData()
        {
            bool isLogged = SydaRaSession.IsSessionOpen();
            this.StackLayout_NotLoggedIn.IsVisible = !isLogged;
            this.StackLayout_LoggedIn.IsVisible = isLogged;

            if (isLogged)
            {
                ContentPage_MainPage.Title = string.Format(AppResources.Title_MainPage_LoggedIn, SydaRaSession.GetInstance().Username);
            } else
            {
                ContentPage_MainPage.Title = AppResources.Title_MainPage_NotLogged;
            }

        }

        private async void EmailLoginButton_Pressed(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new EmailLogin());
        }

        /// <summary>
        /// Logs in with Facebook asking for the email permission, then exchanges the Facebook user
        /// id with the server for a session.
        /// </summary>
        private async void FacebookLoginButton_Pressed(object sender, EventArgs e)
        {
            var result = await CrossFacebookClient.Current.LoginAsync(new string[] { "email" });

            if (result.Status == FacebookActionStatus.Completed)
            {
                try
                {
                    using var http = new System.Net.Http.HttpClient();
                    var response = await http.GetAsync("https://www.triviahost.example/mobile/login_facebook.php?facebookid=" + CrossFacebookClient.Current.ActiveUserId);
                    var responseString = await response.Content.ReadAsStringAsync();

                    responseString = responseString.Replace("\n", "");
                    // Replies are entries split on ';' and then '='. For example
                    // "sid=abc;username=bob" gives sessionId "abc" and username "bob". Unknown
                    // keys, including the empty key from a trailing ';', match no case and are
                    // skipped. Any value past a second '=' is dropped.
                    var responseValues = responseString.Split(';');
                    String username = null, sessionId = null, sessionTeamCode = null, sessionPartyName = null;
                    foreach (var set in responseValues)
                    {
                        var keyValue = set.Split('=');
                        // An entry with no '=' makes keyValue[1] throw when that key is read. The
                        // catch below turns this into the generic login error.
                        switch (keyValue[0])
                        {
                            case "ERR":
                                bool exitWithError = true;
                                string errorMessage = AppResources.Err_Unknown;
                                // An error code not listed keeps Err_Unknown as the message.
                                switch (keyValue[1])
                                {
                                    case "connection":
                                        errorMessage = AppResources.Err_Connection;
                                        break;
                                    case "facebookUnregistered":
                                        errorMessage = AppResources.Err_NotRegisteredWithFacebook;
                                        break;
                                    case "activation":
                                        errorMessage = AppResources.Err_AccountNotActivated;
                                        break;
                                    case "banned":
                                        errorMessage = AppResources.Err_AccountBanned;
                                        break;
                                }
                                if (exitWithError)
                                {
                                    // Any ERR entry closes the session and ends the login, and
                                    // entries after it are not read.
                                    await SydaRaSession.GetInstance().CloseSession();
                                    await DisplayAlert(AppResources.Error, errorMessage, AppResources.Ok);

                                    return;
                                }
                                break;
                            case "sid":
                                sessionId = keyValue[1];
                                break;
                            case "sessionteamcode":
                                sessionTeamCode = keyValue[1];
                                break;
                            case "partyname":
                                sessionPartyName = SydaRaUtils.HexToString(keyValue[1]);
                                break;
                            case "username":
                                username = keyValue[1];
                                break;
                        }
                    }

                    // Keys missing from the reply leave their values null when passed here.
                    SydaRaSession.GetInstance().SetSession(username, sessionId);

                    UpdatePageData();
                } catch (Exception)
                {
                    await DisplayAlert(AppResources.Error, AppResources.Err_GenericLogin, AppResources.Ok);
                    return;
                }
            } else
            {
                await DisplayAlert(AppResources.Error, AppResources.Error, AppResources.Ok);
                return;
            }
        }

        private async void EmailSignUpButton_Pressed(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new DrabeFen.Pages.EmailRegistrationPage());
        }

        private async void FacebookSignUpButton_Pressed(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new DrabeFen.Pages.ThirdPartyRegistrationPage(ThirdPartyRegistrationType.FACEBOOK));
        }

        private async void RemoteButton_Pressed(object sender, EventArgs e)
        {
            // Returns null when the prompt is cancelled. A max length of -1 means the entry has no
            // length limit, so length is checked below.
            string code = await DisplayPromptAsync(AppResources.PartyCodeTitle, AppResources.PartyCodeQuestion, "OK", "Cancel", null, -1, Keyboard.Plain, "");
            if (code == null)
            {
                // Cancelled
                return;
            } else if (code.Length != 4)
            {
                await DisplayAlert(AppResources.Error, AppResources.InvalidPartyCode, AppResources.Ok);
                return;
            }

            await RemoteLogin(code);
        }

        /// <summary>
        /// Shared by the code prompt and the QR scanner. It sends the current session id and the
        /// URL-encoded code, then parses a reply in the same key=value;key=value form as Facebook
        /// login.
        /// </summary>
        private async Task RemoteLogin(string code)
        {
            using var http = new System.Net.Http.HttpClient();
            var urlParams = "sessionid=" + SydaRaSession.GetInstance().SessionId + "&logincode=" + System.Web.HttpUtility.UrlEncode(code);
            try
            {
                var response = await http.GetAsync("https://www.triviahost.example/mobile/party_login.php?" + urlParams);
                var responseString = await response.Content.ReadAsStringAsync();

                responseString = responseString.Replace("\n", "");
                var responseValues = responseString.Split(';');
                String sessionId = null, sessionTeamCode = null, sessionPartyName = null;
                foreach (var set in responseValues)
                {
                    var keyValue = set.Split('=');
                    switch (keyValue[0])
                    {
                        case "ERR":
                            string errorMessage = AppResources.Err_Unknown;
                            bool forceCloseSession = false;
                            // Only the "session" error, which means the stored session is no
                            // longer accepted, also closes the local session.
                            switch (keyValue[1])
                            {
                                case "connection":
                                    errorMessage = AppResources.Err_Connection;
                                    break;
                                case "session":
                                    errorMessage = AppResources.Err_Session;
                                    forceCloseSession = true;
                                    break;
                                case "code":
                                    errorMessage = AppResources.Err_PartyLoginCodeInvalid;
                                    break;
                                case "closed":
                                    errorMessage = AppResources.Err_PartyLoginClosed;
                                    break;
                                case "maxteams":
                                    errorMessage = AppResources.Err_MaxTeams;
                                    break;
                                case "activation":
                                    errorMessage = AppResources.Err_AccountNotActivated;
                                    break;
                                case "banned":
                                    errorMessage = AppResources.Err_AccountBanned;
                                    break;
                                case "bannedaddress":
                                    errorMessage = AppResources.Err_IpAddressBanned;
                                    break;
                            }

                            await DisplayAlert(AppResources.Error, errorMessage, AppResources.Ok);
                            if (forceCloseSession)
                            {
                                await SydaRaSession.GetInstance().CloseSession();
                                // Re-running the appearance handler refreshes the page to its
                                // logged-out layout and handles any pending alert or page.
                                OnPageAppearing(null, this);
                            }
                            return;
                        case "sid":
                            sessionId = keyValue[1];
                            break;
                        case "sessionteamcode":
                            sessionTeamCode = keyValue[1];
                            break;
                        case "partyname":
                            sessionPartyName = SydaRaUtils.HexToString(keyValue[1]);
                            break;
                    }
                }

                // Start session
                if (sessionTeamCode != null && sessionPartyName != null)
                {
                    SydaRaSession.GetInstance().EnterParty(sessionPartyName, code, sessionTeamCode);
                    await SydaRaUtils.OpenRemotePage();
                }
            } catch (Exception)
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_GenericLogin, AppResources.Ok);
                return;
            }
        }

        /// <summary>
        /// After confirmation, closes the server session, logs out of the Facebook client whatever
        /// the login method, and redraws the layout.
        /// </summary>
        private async void LogoutButton_Pressed(object sender, EventArgs e)
        {
            var confirm = await DisplayAlert(AppResources.Confirm, AppResources.ConfirmLogout, AppResources.Ok, AppResources.Cancel);
            if (confirm)
            {
                await SydaRaSession.GetInstance().CloseSession();
                Plugin.FacebookClient.CrossFacebookClient.Current.Logout();
                UpdatePageData();
            }
        }

        private async void Button_Profile_Pressed(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ProfilePage());
        }

        private async void Button_HowToPlay_Pressed(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new HowToPlayPage());
        }

        private async void StatsButton_Pressed(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new StatsPage());
        }

        /// <summary>
        /// Callback given to QRCodePage. It accepts only text with the expected party-page prefix
        /// and treats the last four characters as the login code. For example
        /// "...index.php?code=AB12" yields "AB12", and a longer trailing code such as "XAB12" still
        /// yields "AB12".
        /// </summary>
        public async void QRCode_Success(string result)
        {
            if (result.StartsWith("https://") && result.Contains("triviahost.example") && result.StartsWith("https://triviahost.example/p/index.php?code="))
            {
                string logincode = result.Substring(result.Length - 4, 4);
                await RemoteLogin(logincode);
            } else
            {
                await DisplayAlert(AppResources.Error, AppResources.Err_InvalidQRCode, AppResources.Ok);
            }
        }

        /// <summary>
        /// Callback given to QRCodePage for a failed scan. A failed scan shows nothing.
        /// </summary>
        public void QRCode_Fail()
        {
            // DO NOTHING
        }

        private async void ImageButton_QRCode_Pressed(object sender, EventArgs e)
        {
            // Permission required
            bool hasPermission = false;
            try
            {
                // Permission is requested only when the check does not return Granted. Any other
                // final status, or an exception from either call, leaves hasPermission false.
                var cameraPermission = await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>();
                if (cameraPermission != Plugin.Permissions.Abstractions.PermissionStatus.Granted)
                {
                    cameraPermission = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
                }

                hasPermission = cameraPermission == Plugin.Permissions.Abstractions.PermissionStatus.Granted;
            } catch (Exception)
            {
                // just ignore and assume permission not acquired
            }

            // Without permission the tap does nothing, and no message is shown.
            if (hasPermission)
            {
                var qrCodePage = new QRCodePage(QRCode_Success, QRCode_Fail);
                await Navigation.PushAsync(qrCodePage);
            }
        }

        private async void LoginWithAppleButton_Pressed(object sender, EventArgs e)
        {
            try {
                // On success the session is stored, and the page refresh comes from the
                // PageAppearing raised by the pop below.
                UsernameSessionPair usernameSessionPair = await App.appleSignInService.LoginAsync();
                SydaRaSession.GetInstance().SetSession(usernameSessionPair.Username, usernameSessionPair.SessionId);
                
            } catch (Exception ex)
            {
                // The exception message is used as a resource key, so a message naming a known
                // resource shows that localized text. A key with no resource returns null and
                // falls back to the generic sign-up error.
                string error = AppResources.ResourceManager.GetString(ex.Message);
                if (error == null)
                {
                    error = AppResources.Err_GenericSignUp;
                }
                // The alert is queued instead of shown, and OnPageAppearing displays it once the
                // pop below makes a page appear.
                App.SetPendingAlert(new AlertData(AppResources.Error, error, AppResources.Ok));
            }
            // The pop runs after both success and failure.
            await Navigation.PopAsync();
        }

        private async void AppleSignUpButton_Pressed(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ThirdPartyRegistrationPage(ThirdPartyRegistrationType.APPLE));
        }
    }
}
