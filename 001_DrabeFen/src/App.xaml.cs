/*
 * Sets up the app: it opens the navigation stack on a main page and, on the first start only,
 * loads the saved session and checks it against the server. The server's reply decides what
 * happens next: the session is closed, the party is left, or nothing changes. After that, the main
 * page is told its data is ready. Static fields, shared by every App instance, hold the start and
 * update-check flags and one pending alert and page type, which other code sets, reads and resets.
 * Settings are saved whenever the app goes to sleep.
 */
using System;

using Xamarin.Forms;
using DrabeFen.Services;
using DrabeFen.Pages;
using System.Net.Http;
using DrabeFen.Data;

namespace DrabeFen {
    public partial class App : Application {

        private const string SAVE_FILE = "settings.txt";
        /// <summary>
        /// Because this is static, once it is set every later OnStart, from any App instance, skips
        /// loading.
        /// </summary>
        private static bool hasAppStarted = false;

        public const string SERVER_URL = "https://www.gameserver.example";
        public const string REMOTE_SERVICES_PATH = "/mobile/";

        // Account related settings
        public const int MIN_USERNAME_LENGTH = 4;
        public const int MAX_USERNAME_LENGTH = 20;
        public const int MIN_PASSWORD_LENGTH = 8;

        public static Color StatusBarColor = Color.FromHex("404040");
        public static Color NavigationBarColor = Color.FromHex("404040");

        /// <summary>
        /// Starts false and only ever becomes true, so the update check runs once per process.
        /// </summary>
        private static bool isUpdateCheckPerformed = false;

        private MainPage initialPage;

        public static WebAppleSignInService appleSignInService;

        /// <summary>
        /// Holds one item only: setting it again overwrites it, and it stays until
        /// ResetPendingAlert clears it.
        /// </summary>
        private static AlertData PendingAlert;
        private static Type PendingPageType;

        public App() {
            InitializeComponent();

            initialPage = new MainPage();
            MainPage = new NavigationPage(initialPage);

            appleSignInService = new WebAppleSignInService();
        }

        public static bool IsUpdateCheckPerformed() {
            return isUpdateCheckPerformed;
        }

        public static void SetUpdateCheckPerformed() {
            isUpdateCheckPerformed = true;
        }

        public static bool IsAppStarted() {
            return hasAppStarted;
        }

        /// <summary>
        /// DataLoaded runs only after validation has finished, so the main page sees the session
        /// after any close or leave.
        /// </summary>
        protected async override void OnStart() {
            if (!hasAppStarted) {
                await LoadAndValidateSettings();
                initialPage.DataLoaded();
                hasAppStarted = true;
            }
        }

        /// <summary>
        /// Builds the query from the stored session. For example, username "a b" is encoded as
        /// "username=a+b&amp;sid=…", and the party fields are added only when a party session
        /// exists.
        /// </summary>
        async System.Threading.Tasks.Task LoadAndValidateSettings() {
            SydaRaSession.Load();

            if (SydaRaSession.GetInstance().SessionId != null) {
                // The user has a session active, validate
                bool isSessionValid = false;
                bool isPartySessionValid = false;
                try {
                    string parametersString = "username=" + 
                            System.Web.HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) + 
                            "&sid=" + SydaRaSession.GetInstance().SessionId;
                    SydaRaPartySession partySession = SydaRaSession.GetInstance().PartySession;
                    if (partySession != null) {
                        parametersString += "&partyname=" + 
                                System.Web.HttpUtility.UrlEncode(partySession.PartyName) + 
                                "&partycode=" + System.Web.HttpUtility.UrlEncode(partySession.PartyCode) +
                                "&partyteamcode=" + partySession.PartyTeamCode;
                    }

                    using HttpClient httpClient = new HttpClient();
                    using HttpResponseMessage queryAccountResponse = await httpClient.GetAsync(SERVER_URL + REMOTE_SERVICES_PATH + "check_session.php?" + parametersString);
                    string result = await queryAccountResponse.Content.ReadAsStringAsync();
                    // Removes newlines so that a reply such as "session=ok;party=ok\n" gives "ok"
                    // and not "ok\n" for the last value.
                    result = result.Replace("\n", "");

                    var keyValuePairs = result.Split(';');
                    foreach (var keyValuePair in keyValuePairs) {
                        // An empty token, such as the one after a trailing ';', gives key "" and
                        // matches no case. A matching key with no '=' throws, which the catch
                        // handles.
                        var response = keyValuePair.Split('=');
                        switch (response[0]) {
                            case "session":
                                isSessionValid = response[1].Equals("ok");
                                break;
                            case "party":
                                isPartySessionValid = response[1].Equals("ok");
                                break;
                        }
                    }
                }
                catch (Exception e) {
                    // After an exception, the flags keep whatever values were parsed before it.
                    SydaRaUtils.PrintStackTrace(e);
                }

                // An invalid session closes everything. Otherwise LeaveParty runs whenever the
                // reply lacks party=ok, even if no party was sent.
                if (!isSessionValid) {
                    // Session is expired, or some error happened. Reset.
                    await SydaRaSession.GetInstance().CloseSession();
                }
                else if (!isPartySessionValid) {
                    SydaRaSession.GetInstance().LeaveParty();
                }
            }
        }

        public static void SetPendingAlert(AlertData alert) {
            PendingAlert = alert;
        }

        public static AlertData GetPendingAlert() {
            return PendingAlert;
        }

        public static void ResetPendingAlert() {
            PendingAlert = null;
        }

        public static void SetPendingPageType(Type pendingPageType) {
            PendingPageType = pendingPageType;
        }

        public static Type GetPendingPageType() {
            return PendingPageType;
        }

        public static void ResetPendingPageType() {
            PendingPageType = null;
        }

        public static void SaveSettings() {
            SydaRaSession.Save();
        }

        /// <summary>
        /// Saves the session on every sleep, so state survives if the app is stopped in the
        /// background.
        /// </summary>
        protected override void OnSleep() {
            SaveSettings();
        }

        protected override void OnResume() {
        }
    }
}
