/*
 * Drives the login page declared in the XAML. Pressing Login checks the username, password and
 * optional party code, then fetches a server time value and sends the username with a password
 * hash salted by that time. The reply either shows an error, or stores the session and then
 * navigates back or, when a party was joined, into the remote page. The two recovery buttons
 * prompt for a username or an email and post a recovery request. On success a popup collects the
 * emailed code and a new password and calls back into SendRecoveryCode or CancelSendRecoveryCode.
 * Each server reply is parsed as key=value pairs split by semicolons, and exceptions end in an
 * error alert.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using DrabeFen.Views;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmailLogin : ContentPage
    {
        public EmailLogin()
        {
            // Creates the named controls (Entry_Username, Entry_Password, Entry_PartyCode and the
            // rest) that every handler below reads and writes.
            InitializeComponent();
        }

        /// <summary>
        /// Runs the whole login as an async void handler, so every failure has to end in an alert
        /// here, because nothing is thrown back to the caller. Validation comes first, so no
        /// network call is made for empty fields.
        /// </summary>
        async void Button_Login_Pressed(object sender, EventArgs e)
        {
            // Null text from an untouched entry counts as empty, and surrounding spaces are
            // trimmed, so a username made only of spaces is reported as missing.
            string username = Entry_Username.Text == null ? "" : Entry_Username.Text.Trim();
            if(username.Length == 0)
            {
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_MissingUsername, Resx.AppResources.Ok);
                return;
            }

            string password = Entry_Password.Text == null ? "" : Entry_Password.Text.Trim();
            if(password.Length == 0)
            {
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_MissingPassword, Resx.AppResources.Ok);
                return;
            }
            
            // A party code is optional: null or empty skips it, and one to three characters is
            // rejected with an alert.
            if(Entry_PartyCode.Text != null && Entry_PartyCode.Text.Length > 0 && Entry_PartyCode.Text.Length < 4)
            {
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_PartyLoginCodeInvalid, Resx.AppResources.Ok);
                return;
            }

            // The time value is fetched before anything else because it salts the password hash,
            // and the same number is sent next to the hash as the time parameter.
            int time = 0;

            MultipartFormDataContent form = new MultipartFormDataContent();
            // The time request carries the key from SydaRaUtils.getTimeAPIKey as a multipart
            // form field named key.
            form.Add(new StringContent(SydaRaUtils.getTimeAPIKey()), "key");
            try
            {
                using HttpClient httpClient = new HttpClient();
                HttpResponseMessage response = await httpClient.PostAsync("https://api.triviahost.example/mobile/time.php", form);

                String responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                // After newlines are stripped, the reply must be a bare integer. Any other text
                // makes int.Parse throw, and that, like a network failure, ends the login with the
                // generic error.
                time = int.Parse(responseString);
            }
            catch(Exception ex)
            {
                SydaRaUtils.PrintStackTrace(ex);
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_GenericLogin, Resx.AppResources.Ok);
                return;
            }

            using HttpClient client = new HttpClient();

            // The URL-encoded username becomes the user parameter.
            string encodedUsername = HttpUtility.UrlEncode(username);
            // The hash is built in two stages. The password is hashed and lowercased, the time is
            // prefixed as decimal text, and the result is hashed and lowercased again. With time
            // 12345 and an inner hash abc, the outer input is 12345abc.
            String hash = (time + SydaRaUtils.GetHash(Entry_Password.Text).ToLower());
            hash = SydaRaUtils.GetHash(hash).ToLower();

            string partyCode = Entry_PartyCode.Text;

            // The query string is built by hand, and only the username and the party code are
            // URL-encoded.
            string content = "user="+ encodedUsername + "&pass=" + hash + "&time=" + time;

            // Only a code of exactly four characters is appended as the code parameter.
            if (Entry_PartyCode.Text != null && Entry_PartyCode.Text.Length == 4)
            {
                content += "&code=" + HttpUtility.UrlEncode(partyCode);
            }

            try
            {
                HttpResponseMessage response = await client.GetAsync("https://api.triviahost.example/mobile/login_email_2.php?" + content);
                String responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                // The reply is split into parts such as sid=S;sessionteamcode=T;partyname=P. Keys
                // with no case below, including an empty one, are ignored. A part without '='
                // makes partArray[1] throw, which lands in the final catch.
                string[] parts = responseString.Split(';');
                string? sessionID = null, sessionTeamCode = null, partyName = null;
                foreach(var part in parts)
                {
                    string[] partArray = part.Split('=');
                    string key = partArray[0];
                    switch(key)
                    {
                        case "ERR":
                            string errorCode = partArray[1];
                            string errorMessage = Resx.AppResources.Err_Unknown;
                            // breakFlag decides whether an error ends the login. Account and
                            // connection errors end it, and so do unknown codes, because the flag
                            // starts true and Err_Unknown is then shown.
                            bool breakFlag = true;

                            switch(errorCode)
                            {
                                case "connection":
                                    errorMessage = Resx.AppResources.Err_Connection;
                                    break;
                                case "username":
                                    errorMessage = Resx.AppResources.Err_UsernameDoesNotExist;
                                    break;
                                case "password":
                                    errorMessage = Resx.AppResources.Err_PasswordWrong;
                                    break;
                                // Party errors clear breakFlag: the alert is shown and parsing goes
                                // on, so the user is still signed in without joining the party.
                                case "code":
                                    errorMessage = Resx.AppResources.Err_PartyLoginCodeInvalid;
                                    breakFlag = false;
                                    break;
                                case "closed":
                                    errorMessage = Resx.AppResources.Err_PartyLoginClosed;
                                    breakFlag = false;
                                    break;
                                case "maxteams":
                                    errorMessage = Resx.AppResources.Err_MaxTeams;
                                    breakFlag = false;
                                    break;
                                case "activation":
                                    errorMessage = Resx.AppResources.Err_AccountNotActivated;
                                    break;
                                case "banned":
                                    errorMessage = Resx.AppResources.Err_AccountBanned;
                                    break;
                                case "bannedaddress":
                                    errorMessage = Resx.AppResources.Err_IpAddressBanned;
                                    break;
                            }

                            if(breakFlag)
                            {
                                // CloseSession is awaited before the alert is shown and the
                                // handler returns.
                                await SydaRaSession.GetInstance().CloseSession();

                                await DisplayAlert(Resx.AppResources.Error, errorMessage, Resx.AppResources.Ok);
                                return;
                            }

                            await DisplayAlert(Resx.AppResources.Error, errorMessage, Resx.AppResources.Ok);
                            break;
                        case "sid":
                            sessionID = partArray[1];
                            break;
                        case "sessionteamcode":
                            sessionTeamCode = partArray[1];
                            break;
                        case "partyname":
                            // The party name is passed through SydaRaUtils.HexToString before it
                            // is stored.
                            partyName = SydaRaUtils.HexToString(partArray[1]);
                            break;
                    }
                }

                // The session is stored only after the whole reply has been read. It uses the
                // trimmed username and whatever sid was found, which stays null if that key was
                // absent.
                SydaRaSession.GetInstance().SetSession(username, sessionID);
                // The party is entered only when both sessionteamcode and partyname arrived.
                // partyCode is the untrimmed entry text that was sent with the request.
                if(sessionTeamCode != null && partyName != null)
                {
                    SydaRaSession.GetInstance().EnterParty(partyName, partyCode, sessionTeamCode);
                    // This page is taken off the navigation stack before the remote page opens, so
                    // going back does not return to the login form.
                    Navigation.RemovePage(this);
                    await SydaRaUtils.OpenRemotePage();
                }
                else
                {
                    // Without a party, the app pops back to the page that pushed this one.
                    await Navigation.PopAsync();
                }
            }
            catch(Exception ex)
            {
                // Covers network errors, malformed replies and any exception from the session or
                // navigation calls above.
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_GenericLogin, Resx.AppResources.Ok);
            }
        }

        async void Button_RecoverPassword_Username_Pressed(object sender, EventArgs e)
        {
            // DisplayPromptAsync returns null on Cancel, which ends the flow. An empty answer is
            // not null and is still sent to the server.
            string username = await DisplayPromptAsync(Resx.AppResources.PasswordRecoveryUsername_Title, Resx.AppResources.PasswordRecoveryUsername, Resx.AppResources.Ok, Resx.AppResources.Cancel, keyboard: Keyboard.Plain);
            if(username != null)
            {
                await SendPasswordRecovery(username, null);
            }
        }

        async void Button_RecoverPassword_Email_Pressed(object sender, EventArgs e)
        {
            // Same flow as the username prompt, but with an email keyboard, and the answer is sent
            // as the email parameter.
            string email = await DisplayPromptAsync(Resx.AppResources.PasswordRecoveryEmail_Title, Resx.AppResources.PasswordRecoveryEmail, Resx.AppResources.Ok, Resx.AppResources.Cancel, keyboard: Keyboard.Email);
            if(email != null)
            {
                await SendPasswordRecovery(null, email);
            }
        }
        
        /// <summary>
        /// Richiede l'invio del codice per il recupero dell'utenza. E' necessario inserire l'username o l'email, non entrambi.
        /// </summary>
        async Task SendPasswordRecovery(string? username, string? email)
        {
            // Only one of the two values is sent: a non-null username wins and email is then
            // ignored. The language parameter is the lowercased two-letter code of the current UI
            // culture, for example it for an Italian interface.
            string content;
            if(username != null)
            {
                content = "username=" + HttpUtility.UrlEncode(username) + "&language=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            }
            else
            {
                content = "email=" + HttpUtility.UrlEncode(email) + "&language=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            }
            
            try
            {
                using HttpClient client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://api.triviahost.example/mobile/send_password_recovery_request.php?" + content);
                String responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                string[] parts = responseString.Split(';');
                foreach(var part in parts)
                {
                    string[] partArray = part.Split('=');
                    string key = partArray[0];
                    // Unlike the login parser, any key other than ERR, ok or multiple counts as a
                    // server error. The raw reply is logged to standard error and the request
                    // stops.
                    switch(key)
                    {
                        case "ERR":
                            string errorCode = partArray[1];
                            string errorMessage = Resx.AppResources.Err_Unknown;

                            switch(errorCode)
                            {
                                case "connection":
                                    errorMessage = Resx.AppResources.Err_Connection;
                                    break;
                                case "params":
                                case "query":
                                case "sendmail":
                                    errorMessage = Resx.AppResources.Err_PasswordRecoveryGeneric;
                                    break;
                                case "username":
                                    errorMessage = Resx.AppResources.Err_PasswordRecovery_UsernameNotPresent;
                                    break;
                                case "email":
                                    errorMessage = Resx.AppResources.Err_PasswordRecovery_EmailNotPresent;
                                    break;
                            }

                            // Every ERR code ends the request with an alert, and codes not listed
                            // show Err_Unknown.
                            await DisplayAlert(Resx.AppResources.Error, errorMessage, Resx.AppResources.Ok);
                            return;
                        case "ok":
                            // ok opens the popup for the emailed code, and the loop then goes on
                            // with any further parts of the reply.
                            await RequestPasswordRecoveryCode(username, email);
                            break;
                        case "multiple":
                            // multiple is shown as a warning rather than an error, and it ends the
                            // request.
                            await DisplayAlert(Resx.AppResources.Warning, Resx.AppResources.Err_PasswordRecovery_MultipleUsersForSameEmail, Resx.AppResources.Ok);
                            return;
                        default:
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_PasswordRecoveryGeneric, Resx.AppResources.Ok);
                            return;
                    }
                }
            }
            catch(Exception ex)
            {
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_PasswordRecoveryGeneric, Resx.AppResources.Ok);
            }
        }

        /// <summary>
        /// Richiede l'inserimento del codice per il recupero dell'utenza e della nuova password.
        /// </summary>
        async Task RequestPasswordRecoveryCode(string? username, string? email)
        {
            //Apri popup
            var passwordRecovery = new PasswordRecoveryView(SendRecoveryCode, CancelSendRecoveryCode);
            // The popup receives SendRecoveryCode and CancelSendRecoveryCode as callbacks. The
            // code and new password come back through the first, and closing the popup is left to
            // those callbacks.
            await PopupNavigation.Instance.PushAsync(passwordRecovery);
        }

        async Task CancelSendRecoveryCode()
        {
            // Pops the top popup, which is the recovery popup pushed above as long as no other
            // popup has been opened since.
            await PopupNavigation.Instance.PopAsync();
        }

        /// <summary>
        /// Prova ad inviare il codice per il recupero dell'utenza. Qualora il codice sia corretto viene impostato anche la nuova password e se non ci sono errori si inseriscono i dati all'interno dei campi nel form.
        /// </summary>
        async Task SendRecoveryCode(string code, string password)
        {
            // The new password is hashed once with GetHash and lowercased, without the time salt
            // used at login. The code is URL-encoded because the user types it.
            string content = "code=" + HttpUtility.UrlEncode(code) + "&hash=" + SydaRaUtils.GetHash(password).ToLower();

            try
            {
                using HttpClient client = new HttpClient();
                HttpResponseMessage response = await client.GetAsync("https://api.triviahost.example/mobile/send_password_recovery_code.php?" + content);
                String responseString = await response.Content.ReadAsStringAsync();
                responseString = responseString.Replace("\n", "");

                string[] parts = responseString.Split(';');
                foreach(var part in parts)
                {
                    string[] partArray = part.Split('=');
                    string key = partArray[0];
                    switch(key)
                    {
                        case "ERR":
                            string errorCode = partArray[1];
                            string errorMessage = Resx.AppResources.Err_Unknown;

                            // query, connection and codeexpired close the popup before the alert
                            // is shown. codeinvalid and codenotfound leave it open, so the user
                            // can correct the code and submit again.
                            switch(errorCode)
                            {
                                case "query":
                                    errorMessage = Resx.AppResources.Err_PasswordRecoveryGeneric;
                                    await PopupNavigation.Instance.PopAsync();
                                    break;
                                case "connection":
                                    errorMessage = Resx.AppResources.Err_Connection;
                                    await PopupNavigation.Instance.PopAsync();
                                    break;
                                case "codeinvalid":
                                    errorMessage = Resx.AppResources.Err_PasswordRecovery_InvalidCode;
                                    break;
                                case "codenotfound":
                                    errorMessage = Resx.AppResources.Err_PasswordRecovery_CodeNotFound;
                                    break;
                                case "codeexpired":
                                    errorMessage = Resx.AppResources.Err_PasswordRecovery_CodeExpired;
                                    await PopupNavigation.Instance.PopAsync();
                                    break;
                            }

                            await DisplayAlert(Resx.AppResources.Error, errorMessage, Resx.AppResources.Ok);
                            return;
                        case "ok":
                            //Chiudere popup
                            await PopupNavigation.Instance.PopAsync();
                            //Aggiornare form
                            //dati utente
                            string username = "";
                            // The ok part may carry the username as ok=name. Without a value, the
                            // username field is cleared.
                            if(partArray.Length > 1)
                            {
                                username = partArray[1];
                            }
                            // The returned username and the new plain password are put into the
                            // form, so the user can sign in straight away with Login.
                            Entry_Username.Text = username;
                            //password
                            Entry_Password.Text = password;
                            //Avviso di avvenuto cambio password
                            await DisplayAlert(Resx.AppResources.PasswordRecovery_CompletedTitle, Resx.AppResources.PasswordRecovery_CompletedMessage, Resx.AppResources.Ok);
                            break;
                        default:
                            // Any key other than ERR or ok logs the raw reply and shows the
                            // generic recovery error, leaving the popup open.
                            Console.Error.WriteLine("ERROR FROM SERVER:\n" + responseString);
                            await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_PasswordRecoveryGeneric, Resx.AppResources.Ok);
                            return;
                    }
                }
            }
            catch(Exception ex)
            {
                // Any exception, including an ERR part with no value, shows the generic recovery
                // error and does not close the popup here.
                await DisplayAlert(Resx.AppResources.Error, Resx.AppResources.Err_PasswordRecoveryGeneric, Resx.AppResources.Ok);
            }
        }
    }
}
