/*
 * Turns presses on the four coloured buttons into the answer letters A to D, sends each one to the
 * game server as a GET request and acts on the semicolon-separated reply. Two flags gate the
 * buttons. A short local lock is set on every accepted press, and a global lock is set from the
 * server's countdown; each is cleared by its own delayed SetUnlockTimeout call, and the colours
 * come back only once both are clear. The reply also replaces the team code in the shared session
 * and may ask for a typed open answer. Logout is reached through the hardware back button or the
 * iOS-only logout button; it calls the server, leaves the party and pops the page.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DrabeFen.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen {
    /// <summary>
    /// The controller component of the remote buttons page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RemotePage : ContentPage {
        /// <summary>
        /// Set on every accepted press and cleared by SetUnlockTimeout after LOCAL_LOCK_WAIT_TIME,
        /// so a quick second tap is ignored even before the server replies.
        /// </summary>
        private bool localLock = false;
        /// <summary>
        /// Set only after a valid server reply and cleared after the countdown that the server
        /// sent; a press counts only while this flag and localLock are both false.
        /// </summary>
        private bool globalLock = false;
        /// <summary>
        /// Milliseconds, passed straight to Task.Delay.
        /// </summary>
        private const int LOCAL_LOCK_WAIT_TIME = 2000;
        private string lastAnswer = "";

        /// <summary>
        /// Constructor of the page.
        /// </summary>
        public RemotePage() {
            InitializeComponent();
            //--
            Application.Current.PageAppearing += OnPageAppearing; //The event to refresh texts when the application language is updated from another page.
        }

        /// <summary>
        /// Called when a page appears, to update the interface labels of the page. This changes the updates with the already set language of the application.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        public void OnPageAppearing(object sender, Page e) {
            // PageAppearing is an application-wide event, so it fires for every page that appears;
            // this check keeps the refresh to this page only.
            if (e == this) {
                Title = AppResources.Remote;
                Label_Title.Text = string.Format(AppResources.Title_RemotePage, SydaRaSession.GetInstance().Username, SydaRaSession.GetInstance().PartySession.PartyName);
                // On other platforms logout goes through OnBackButtonPressed from the hardware
                // back button, so the button is shown only on iOS.
                LogoutButton.IsVisible = Device.RuntimePlatform == Device.iOS;
            }
        }

        /// <summary>
        /// The page listens to PageAppearing only while it is shown, so a closed page is not kept
        /// alive by the application; it listens again before the event of its next appearance.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();
            Application.Current.PageAppearing -= OnPageAppearing;
            Application.Current.PageAppearing += OnPageAppearing;
        }

        protected override void OnDisappearing() {
            base.OnDisappearing();
            Application.Current.PageAppearing -= OnPageAppearing;
        }

        /// <summary>
        /// Called when the android hardware back button is pressed.
        /// </summary>
        /// <returns></returns>
        protected override bool OnBackButtonPressed() {
            // The confirmation dialog and the HTTP calls are awaited inside this posted lambda,
            // because this override must return its bool at once.
            Device.BeginInvokeOnMainThread(async () => {
                bool answer = await DisplayAlert(AppResources.Confirm, AppResources.ConfirmLogout, AppResources.Ok, AppResources.Cancel);
                if (!answer) { return; }

                using HttpClient httpClient = new HttpClient(); //The client to handle the party logout.
                //--
                string sessionId = SydaRaSession.GetInstance().SessionId;
                string sessionTeamCode = SydaRaSession.GetInstance().PartySession.PartyTeamCode;
                string content = "sessionid=" + sessionId + "&" + "sessionteamcode=" + sessionTeamCode;
                try {
                    var response = await httpClient.GetAsync("https://www.app-backend.example/mobile/party_logout.php?" + content);
                    string responseString = await response.Content.ReadAsStringAsync(); //Getting the page content of the PartyLogout call.
                                                                                         //--
                    //Processing the received data.
                    responseString = responseString.Replace("\n", ""); //Ignore end of lines.
                    // The reply is read as entries of the form key=value separated by ';', so a
                    // reply of "ok" alone marks the logout as done.
                    string[] answers = responseString.Split(';');
                    bool logoutDone = false;
                    foreach (string entry in answers) {
                        var keyValue = entry.Split('=');
                        string error = "";
                        // Entries whose key is neither ERR nor ok are skipped.
                        switch (keyValue[0]) {
                        case "ERR":
                            switch (keyValue[1]) {
                            case "session":
                                error = AppResources.Err_Session;
                                break;
                            case "notfound":
                                // This continue applies to the foreach, so an ERR=notfound entry
                                // is ignored and the next entry is checked.
                                continue;
                            default: error = AppResources.Err_Unknown; break;
                            }
                            // For any other ERR value the whole session is closed, the error is
                            // shown and the page is popped; LeaveParty is not called on this path.
                            await SydaRaSession.GetInstance().CloseSession();
                            await DisplayAlert(AppResources.Error, error, AppResources.Ok);
                            await ClosePage();
                            return; //Error, we break the foreach.
                        case "ok":
                            logoutDone = true;
                            break; //Everything is good.
                        }
                    }

                    // A reply with no ok entry is thrown into the catch below, so it is handled
                    // the same way as a connection failure.
                    if (!logoutDone) { //Something unexpected happened.
                        throw new Exception();
                    }

                    SydaRaSession.GetInstance().LeaveParty();
                    await ClosePage();
                    //--
                    //We go back to the home page; no more Back is possible!
                } catch (Exception) { //Connection error at some point.
                    // The party is left and the page is closed before the alert, so a failed
                    // logout still takes the user off the remote.
                    SydaRaSession.GetInstance().LeaveParty();
                    await ClosePage();
                    await DisplayAlert(AppResources.Error, AppResources.Err_GenericLogin, AppResources.Ok);
                }
            });
            // Returning true tells Xamarin.Forms that the back press is handled, so the page is
            // not popped unless the dialog flow does it.
            return true;
        }

        /// <summary>
        /// Called when the yellow button is pressed.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void YellowAnswer_Pressed(object sender, EventArgs e) {
            // The four handlers map colours to letters: yellow to A, red to B, blue to C and green
            // to D.
            Device.BeginInvokeOnMainThread(async () => {
                await Answer("A");
            });
        }

        /// <summary>
        /// Called when the red button is pressed.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void RedAnswer_Pressed(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(async () => {
                await Answer("B");
            });
        }

        /// <summary>
        /// Called when the blue button is pressed.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void BlueAnswer_Pressed(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(async () => {
                await Answer("C");
            });
        }

        /// <summary>
        /// Called when the green button is pressed.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void GreenAnswer_Pressed(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(async () => {
                await Answer("D");
            });
        }

        /// <summary>
        /// Sends the answer to the server.
        /// </summary>
        /// <param name="answerLetter">The answer to send (A, B, C, D).</param>
        private Task Answer(string answerLetter) {
            // When either flag is set, the press does nothing and the method returns a completed
            // task.
            if (!localLock && !globalLock) { //Lock to prevent double answer sending.
                localLock = true; //Immediately lock it again.
                lastAnswer = answerLetter; //Needed for delayed unlocking when the answer is wrong
                LockButtons(); //Lock the buttons when the answer is sent for feedback to the player
                // This call is not awaited. It clears only localLock after 2000 ms, so the buttons
                // turn white at once and turn coloured again after two seconds if no valid reply
                // has set globalLock.
                SetUnlockTimeout(false, LOCAL_LOCK_WAIT_TIME); //Start the timer to reset the local lock to the default time, and globally if the answer is wrong.
                HttpClient client = new HttpClient(); //The client to handle the remote request.
                //--
                string getParams = "answer=" + answerLetter + "&" +
                    "teamsessionid=" + SydaRaSession.GetInstance().SessionId + "&" +
                    "partyteamcode=" + SydaRaSession.GetInstance().PartySession.PartyTeamCode + "&" +
                    "supportsOpenQuestionRemoteAnswer=1";
                // The request runs in a posted lambda, so Answer returns before the server replies
                // and callers cannot await the result.
                Device.BeginInvokeOnMainThread(async () => {
                    try {
                        var response = await client.GetAsync("https://www.app-backend.example/mobile/answer.php?" + getParams); //Asking the answer from the server.
                        var responseString = await response.Content.ReadAsStringAsync();
                        responseString = responseString.Replace("\n", ""); //Removing new lines
                        var split = responseString.Split(';'); //Getting all possible answers
                        // A reply with fewer than four fields is ignored, and so are a failed
                        // request and fields that are not numbers (logged below); only the local
                        // two-second timer then unlocks the buttons.
                        if (split.Length >= 4) { //It's a valid answer
                            SydaRaSession.GetInstance().PartySession.PartyTeamCode = split[0]; //Always update the session id, even if the answer is wrong. Otherwise, the person will have a Pending key that will never change.
                            //--
                            int countdown = int.Parse(split[1]); //How much time to wait until unlocking.
                            int answerStatus = int.Parse(split[2]);
                            int points = int.Parse(split[3]);
                            globalLock = true; //Set the global lock
                            LockButtons(); //Lock the buttons to show feedback to the user.
                            SetUnlockTimeout(true, countdown); //Unset the global/local lock after the countdown.
                            // Only status 1 and status 2 lead to a dialog; any other status just
                            // applies the lock.
                            if (answerStatus == 1) { // (open answer required) 
                                // DisplayPromptAsync returns null when the player cancels, and that is
                                // sent as an empty answer.
                                string answer = await DisplayPromptAsync(AppResources.WriteOpenAnswerTitle, String.Format(AppResources.WriteOpenAnswer, points), "OK", "Cancel", null, -1, Keyboard.Plain, "");
                                var formContent = new MultipartFormDataContent {
                                    { new StringContent(answer == null ? "" : answer), "answer"},
                                    { new StringContent(SydaRaSession.GetInstance().SessionId), "teamsessionid"},
                                    { new StringContent(SydaRaSession.GetInstance().PartySession.PartyTeamCode), "partyteamcode"}
                                };
                                // The open answer is posted as multipart form data with the updated
                                // team code, and the reply is only written to the console.
                                response = await client.PostAsync("https://www.app-backend.example/mobile/openAnswerFromRemote.php?", formContent);
                                Console.WriteLine("Open answer remote answered: " + await response.Content.ReadAsStringAsync());
                            } else if (answerStatus == 2) { // (another team has reserved the open answer)
                                await DisplayAlert(AppResources.OpenAnswerAnotherTeamHasReservedTitle, AppResources.OpenAnswerAnotherTeamHasReserved, AppResources.Ok);
                            }
                        }
                    } catch (Exception ex) {
                        SydaRaUtils.PrintStackTrace(ex);
                    } finally {
                        client.Dispose();
                    }
                });
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resets the colors of the cells to the normal value.
        /// </summary>
        private void ResetCellColors() {
            YellowAnswer.BackgroundColor = Color.Yellow;
            RedAnswer.BackgroundColor = Color.Red;
            BlueAnswer.BackgroundColor = Color.Blue;
            GreenAnswer.BackgroundColor = Color.Green;
        }

        /// <summary>
        /// Changes the color of the buttons to show that they are locked.
        /// </summary>
        private void LockButtons() {
            YellowAnswer.BackgroundColor = Color.White;
            RedAnswer.BackgroundColor = Color.White;
            BlueAnswer.BackgroundColor = Color.White;
            GreenAnswer.BackgroundColor = Color.White;
        }

        /// <summary>
        /// Sets a timeout to unlock the buttons.
        /// </summary>
        /// <param name="global">If the locking mechanism was a global lock</param>
        /// <param name="timeoutMillis">How many milliseconds to wait</param>
        private async void SetUnlockTimeout(bool global, int timeoutMillis) {
            // Because the method is async void, callers cannot wait for this delay; each call
            // clears its own flag independently when its own delay ends.
            await Task.Delay(timeoutMillis); //Countdowns until removing the lock.
            //--
            //Remove all locks.
            if (global) {
                globalLock = false;
            } else {
                localLock = false;
            }

            // The colours come back only when the other lock is also clear. For example, if the
            // local lock ends at 2000 ms while the global lock is still held, the buttons stay
            // white until the global timer ends.
            if (!globalLock && !localLock) {
                ResetCellColors(); //Reset color.
            }
        }

        /// <summary>
        /// Closes the page.
        /// </summary>
        private Task ClosePage() {
            // The page is popped from the regular navigation stack on iOS and from the modal stack
            // on other platforms, so it must be on the matching stack when this runs.
            return Device.RuntimePlatform == Device.iOS ? Navigation.PopAsync() : Navigation.PopModalAsync();
        }

        private void LogoutButton_Pressed(object sender, EventArgs e) {
            // Reuses the back-button logout flow; the returned bool is not needed here.
            OnBackButtonPressed();
        }
    }
}
