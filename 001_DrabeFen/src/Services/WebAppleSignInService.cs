using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xamarin.Essentials;
using DrabeFen.Data;
using DrabeFen.Pages;

namespace DrabeFen.Services
{
    public class WebAppleSignInService
    {
        public const string CallbackUriScheme = "thesydara";
        public const string RegistrationInitialAuthUrl = "https://www.gameserver.example/mobile/apple/apple_signup_auth.php";
        public const string LoginInitialAuthUrl = "https://www.gameserver.example/mobile/apple/apple_login_auth.php";
        public const string AddAppleIdInitialAuthUrl = "https://www.gameserver.example/mobile/apple/apple_add_auth.php";

        private const string GenericErrorCode = "AppleSignInGenericFailure";

        private string SessionId;
        private string Username;
        private volatile bool done;

        private Exception CallbackException;

        public WebAppleSignInService() { }

        public void Callback(string response)
        {
            // failure
            if (response.StartsWith("ERROR"))
            {
                string errorSpec = GenericErrorCode;

                if (response.Contains(":"))
                {
                    string errorType = response.Split(':')[1];

                    switch (errorType)
                    {
                        case "state": // not consistent, happens when the gotten state is different from the one we generated.
                        case "token": // token is invalid (the user entered an invalid token).
                        case "email": // the user didn't allow his/her email to be shared.
                        case "serverid": // the apple id is not registered with our server.
                        case "notyetvalid": // nonce not yet valid.
                        case "submissing": // required data are missing.
                            errorSpec = "AppleSignInAuthenticationFailed";
                            break;
                        case "expired": // the auth request has taken too long.
                            errorSpec = "AppleSignInExpiredToken";
                            break;
                        case "usernameused": // username was submitted, found to be already in use by a registered member.
                            errorSpec = "AppleSignInUsernameNotAvailable";
                            break;
                        case "subused": // the apple id has already been used to create a website account.
                            errorSpec = "AppleSignInAppleIdAlreadyInUse";
                            break;
                        case "session": // for add actions only: the website account the user is trying to identify for is different from the one signed-in on their device's app.
                            errorSpec = "AppleSessionInvalid";
                            break;
                        case "exception1":
                        case "exception2":
                        case "exception3":
                        case "insert":
                        case "update": // server error
                            errorSpec = "AppleSignInServerError";
                            break;
                    }
                }

                CallbackException = new Exception(errorSpec);
            }

            // success
            else
            {
                // register success is 'REGISTER:<SESSION ID>'
                if (response.StartsWith("REGISTER") || response.StartsWith("ADD"))
                    SessionId = response.Split(':')[1];
                else if (response.StartsWith("LOGIN"))
                {
                    string rawResponse = response.Split(':')[1];
                    string[] content = rawResponse.Split(';');

                    SessionId = content[0];
                    Username = SydaRaUtils.HexToString(content[1]);
                }
            }

            done = true;
        }

        public bool Fail()
        {
            CallbackException = new Exception(GenericErrorCode);

            done = true;

            return false;
        }

        public Task IsCompleted()
        {
            return Task.Run(() =>
            {
                while (!done) { }

                Console.WriteLine($"done = {(done ? "true" : "false")}");
            });
        }

        public Task<string> RegisterAsync(string username, bool subscribeNewsletter)
        {
            return Task.Run(async () =>
            {
                ResetData();

                var newsletterCode = subscribeNewsletter ? "1" : "0";
                var langCode = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
                var nonce = GenerateNonce();

                // Open the link:
                await Xamarin.Essentials.Browser.OpenAsync($"{RegistrationInitialAuthUrl}?" +
                        $"&lang={langCode}&" +
                        $"user={System.Web.HttpUtility.UrlEncode(username)}&" +
                        $"newsletter={newsletterCode}&" +
                        $"nonce={nonce}");

                // Wait until the callback method has been called:
                await IsCompleted();

                if (SessionId != null)
                {
                    return SessionId;
                }

                else if (CallbackException != null)
                {
                    throw CallbackException;
                }

                else
                {
                    throw new Exception(GenericErrorCode);
                }
            });
        }

        public Task<UsernameSessionPair> LoginAsync()
        {
            return Task.Run(async () =>
            {
                ResetData();
                var nonce = GenerateNonce();

                // Open the link:
                await Xamarin.Essentials.Browser.OpenAsync($"{LoginInitialAuthUrl}?nonce={nonce}");

                // Wait until the callback method has been called:
                await IsCompleted();

                if(SessionId != null && Username != null)
                {
                    return new UsernameSessionPair(Username, SessionId);
                }

                else if(CallbackException != null)
                {
                    throw CallbackException;
                }

                else
                {
                    throw new Exception(GenericErrorCode);
                }
            });
        }

        public Task<bool> AddAppleIdAsync(string username, string sessionId)
        {
            return Task.Run(async () =>
            {
                ResetData();
                string nonce = GenerateNonce();

                // Open the link:
                await Xamarin.Essentials.Browser.OpenAsync($"{AddAppleIdInitialAuthUrl}?user={System.Web.HttpUtility.UrlEncode(username)}&sid={sessionId}&nonce={nonce}");

                // Wait until the callback method has been called:
                await IsCompleted();

                // Success:
                if (SessionId != null && SessionId == sessionId)
                {
                    // Response is 'ADD:<SESSION ID>'
                    App.SetPendingPageType(typeof(ProfilePage));
                    return true;
                }

                // Failure:
                else if (CallbackException != null)
                    throw CallbackException; // specific error (converted into an error message string stored within exceptions).

                return false; // generic failure.
            });
        }

        public static string GenerateNonce()
        {
            string alphanum = "ABCDEFGHIJKLMNOPQRSTUVWXYZ" +
                "0123456789" +
                "abcdefghijklmnopqrstuvwxyz" +
                "_" +
                "-"; // URL-safe base64 chars
            int length = 24;

            return new string(Enumerable.Repeat(alphanum, length).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }

        private void ResetData()
        {
            SessionId = null;
            Username = null;
            CallbackException = null;
            done = false;
        }
    }
}
