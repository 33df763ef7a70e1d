// One test for each job of the app, run through the real App on the console platform head against
// the stub game server.
using System;
using System.Linq;
using ConsoleHost;
using DrabeFen.Pages;
using Xunit;

namespace DrabeFen.Tests
{
    /// <summary>
    /// xUnit builds a new JobTests for each test, so the constructor resets shared state before
    /// every test.
    /// </summary>
    [Collection("app")]
    public class JobTests
    {
        private readonly AppFixture app;
        private readonly AppHost host;

        public JobTests(AppFixture app)
        {
            this.app = app;
            // Environment settings left by an earlier test are cleared: no Facebook user, the
            // camera allowed and no Apple id.
            Environment.SetEnvironmentVariable("DRABEFEN_FACEBOOK_USER", null);
            Environment.SetEnvironmentVariable("DRABEFEN_CAMERA", null);
            app.Server.AppleId = null;
            // Empty preferences mean every test starts with no saved session.
            host = app.Start("{}");
        }

        private string Login(string user, string password, string code = null)
        {
            app.Do("tap Button_EmailLogin", "type Entry_Username = " + user, "type Entry_Password = " + password);
            // The party code is optional and goes in before Log in is tapped.
            if (code != null)
                app.Do("type Entry_PartyCode = " + code);
            return app.Do("tap Log in");
        }

        /// <summary>
        /// The password is always the username followed by "-pass", which later tests rely on. The
        /// last line, typed after tapping Button_Avatar, names the picture; the empty default names
        /// none.
        /// </summary>
        private string SignUp(string user, string email, string picture = "")
        {
            app.Do("tap Button_EmailSignup", "type Entry_Username = " + user, "type Entry_Password = " + user + "-pass",
                "type Entry_RepeatPassword = " + user + "-pass", "type Entry_EmailAddress = " + email, "toggle CheckBox_TermsAndConditions", "tap Button_Avatar", picture);
            return app.Do("tap Sign up");
        }

        [Fact]
        public void HowToPlayShowsTheVersion()
        {
            // The expected text comes from AppInfo.VersionString, which gives the App assembly's
            // version to three parts.
            Assert.Contains("version 1.0.0", app.Do("tap How to play"));
        }

        [Fact]
        public void EmailLoginWithPartyCodeOpensTheRemote()
        {
            Assert.Contains("quizfan in Friday Quiz", Login("quizfan", "quizfan-pass", "FQ24"));
        }

        [Fact]
        public void SessionSavedOnSleepIsLoadedAtTheNextStart()
        {
            // The code is typed in lowercase, yet the test expects it to join FQ24.
            Login("quizfan", "quizfan-pass", "fq24");
            // "sleep" stores the session in preferences, and Start() with no argument keeps that
            // file for the next start.
            app.Do("sleep");
            Assert.Contains("quizfan in Friday Quiz", app.Start().Screen());
            app.Do("sleep");
            // When every team has left the party, the restored session opens the user's welcome
            // instead of the remote.
            foreach (var team in app.Server.State.Parties.Single(p => p.Code == "FQ24").Teams)
                team.Left = true;
            Assert.Contains("Welcome, quizfan", app.Start().Screen());
            // With a stored session id the server does not accept, the app falls back to the
            // logged-out welcome.
            Assert.Contains("== Welcome ==", app.Start("{\"SydaRaSession.Username\":\"quizfan\",\"SydaRaSession.SessionId\":\"expired\"}").Screen());
        }

        [Fact]
        public void PasswordRecoveryByUsernameAndByEmail()
        {
            SignUp("forgetful", "forgetful@mail.example");
            app.Start();
            // The line "forgetful" answers the prompt for the username.
            app.Do("tap Button_EmailLogin", "tap With username", "forgetful");
            // The recovery code is the last space-separated word of the newest mail sent to the
            // address.
            string code = app.LastMail("forgetful@mail.example").Split(' ').Last();
            string screen = app.Do("type Entry_RecoveryCode = " + code, "type Entry_Password = new-pass-1", "type Entry_Password_Repeat = new-pass-1", "tap Button_Continue");
            Assert.Contains("Your password has been changed.", screen);
            app.Do("OK", "tap With email", "forgetful@mail.example");
            code = app.LastMail("forgetful@mail.example").Split(' ').Last();
            app.Do("type Entry_RecoveryCode = " + code, "type Entry_Password = new-pass-2", "type Entry_Password_Repeat = new-pass-2", "tap Button_Continue", "OK");
            Assert.Contains("Welcome, forgetful", app.Do("tap Log in"));
        }

        [Fact]
        public void EmailSignUpWithAvatar()
        {
            // Any readable picture will do as an avatar, so a QR picture is reused.
            Assert.Contains("Your account has been created", SignUp("painter", "painter@mail.example", AppFixture.QrPicture("avatar")));
            Assert.Contains("/mobile/avatars/", app.Do("OK", "tap Profile"));
        }

        [Fact]
        public void FacebookSignUpThenLogin()
        {
            // The Facebook stub signs in the user with this id.
            Environment.SetEnvironmentVariable("DRABEFEN_FACEBOOK_USER", "fb-42");
            app.Do("tap Button_FacebookSignUp", "type Entry_Username = facebooker", "toggle CheckBox_TermsAndConditions");
            app.Server.Offline = true;
            // With the server offline the first attempt fails; after OK, the same form is sent
            // again once the server is back.
            Assert.Contains("Unable to connect to the server.", app.Do("tap Sign up"));
            app.Server.Offline = false;
            Assert.Contains("Welcome, facebooker", app.Do("OK", "tap Sign up"));
            // A Facebook sign-up leaves the account with an avatar set on the server.
            Assert.NotNull(app.Server.State.Find("facebooker").Avatar);
            // A fresh start with no session proves the login finds the account by its Facebook id
            // alone.
            app.Start("{}");
            Assert.Contains("Welcome, facebooker", app.Do("tap Button_FacebookLogin"));
        }

        [Fact]
        public void AppleSignUpThenLogin()
        {
            // The stub server reports this id as the Apple user signed in.
            app.Server.AppleId = "apple-7";
            app.Do("tap Button_AppleSignUp", "type Entry_Username = appleseed", "toggle CheckBox_TermsAndConditions");
            Assert.Contains("Welcome, appleseed", app.Do("tap Sign up"));
            app.Start("{}");
            Assert.Contains("Welcome, appleseed", app.Do("tap Button_AppleLogin"));
        }

        [Fact]
        public void RemoteAnswerIsCountedInThePartyStandings()
        {
            SignUp("answerer", "answerer@mail.example");
            // "FQ24" answers the party-code prompt; the first answer is sent while the server is
            // online.
            app.Do("OK", "tap Remote", "FQ24", "tap RedAnswer");
            app.Server.Offline = true;
            // An answer sent while offline must not bring up a screen containing "has stopped".
            Assert.DoesNotContain("has stopped", app.Do("tap RedAnswer"));
            app.Server.Offline = false;
            app.Do("back", "OK");
            string standings = app.Do("tap Stats", "tap Friday Quiz");
            // The score is the text after the last '|' in the single standings row that contains
            // "| answerer |"; 10 means only the answer sent online was counted.
            Assert.Equal("10", standings.Split('\n').Single(l => l.Contains("| answerer |")).Split('|').Last().Trim());
        }

        [Fact]
        public void OpenAnswerIsSentAndCounted()
        {
            SignUp("writer", "writer@mail.example");
            // OP77 asks an open question, so RedAnswer opens a text prompt instead of sending a
            // choice.
            Assert.Contains("Write your answer (20 points)", app.Do("OK", "tap Remote", "OP77", "tap RedAnswer"));
            app.Do("Paris");
            // The team named after the user must end with the full 20 points.
            Assert.Equal(20, app.Server.State.Parties.Single(p => p.Code == "OP77").Teams.Single(t => t.Name == "writer").Score);
        }

        [Fact]
        public void JoinByQrPicture()
        {
            Login("quizfan", "quizfan-pass");
            // The camera stub decodes this picture, so the scan joins the party from the code=QR55
            // link.
            Environment.SetEnvironmentVariable("DRABEFEN_CAMERA_PICTURE", AppFixture.QrPicture("https://triviahost.example/p/index.php?code=QR55"));
            Assert.Contains("quizfan in QR Night", app.Do("tap ImageButton_QRCode"));
            app.Do("back", "OK");
            Environment.SetEnvironmentVariable("DRABEFEN_CAMERA_PICTURE", null);
            // With no picture the camera reads nothing, and the scanner page stays on top.
            app.Do("tap ImageButton_QRCode");
            // This cast throws if the top page is not the scanner.
            var scanner = (QRCodePage)host.App.MainPage.Navigation.NavigationStack.Last();
            var result = new ZXing.Result("https://triviahost.example/p/index.php?code=QR55", null, null, ZXing.BarcodeFormat.QR_CODE);
            scanner.Handle_OnScanResult(result);
            // The same result is delivered twice to mimic a repeated scan; exactly one modal page
            // must open.
            scanner.Handle_OnScanResult(result);
            Assert.Contains("quizfan in QR Night", app.Do());
            Assert.Single(host.App.MainPage.Navigation.ModalStack);
        }

        [Fact]
        public void PartyLogoutAndLogout()
        {
            Login("quizfan", "quizfan-pass", "FQ24");
            // Leaving the party needs its confirmation, and the server then marks the user's team
            // as left.
            Assert.Contains("Welcome, quizfan", app.Do("back", "OK"));
            Assert.True(app.Server.State.Parties.Single(p => p.Code == "FQ24").Teams.Single(t => t.Name == "quizfan").Left);
            Assert.Contains("== Welcome ==", app.Do("tap Log out", "OK"));
        }

        [Fact]
        public void ProfileChangesAndRemovesTheAvatar()
        {
            SignUp("avatarist", "avatarist@mail.example");
            app.Do("OK", "tap Profile", "tap Button_AddAvatar", AppFixture.QrPicture("face"));
            Assert.NotNull(app.Server.State.Find("avatarist").Avatar);
            // After the removal is confirmed, the remove button must no longer be shown.
            Assert.DoesNotContain("Button_RemoveAvatar", app.Do("tap Button_RemoveAvatar", "OK"));
            Assert.Null(app.Server.State.Find("avatarist").Avatar);
        }

        [Fact]
        public void ProfileLinksAndUnlinksFacebookAndApple()
        {
            SignUp("linker", "linker@mail.example");
            Environment.SetEnvironmentVariable("DRABEFEN_FACEBOOK_USER", "fb-linker");
            app.Server.AppleId = "apple-linker";
            // Linking Facebook offers the profile picture, and "Yes" makes it the avatar.
            Assert.Contains("Use your Facebook profile picture", app.Do("OK", "tap Profile", "tap Button_ConnectFacebookProfile"));
            Assert.Contains("/mobile/avatars/", app.Do("Yes"));
            string screen = app.Do("tap Button_ConnectAppleId");
            // Both links are compared in one tuple, so a single assert checks the Facebook id and
            // the Apple id.
            Assert.Equal(("fb-linker", "apple-linker"), (app.Server.State.Find("linker").FacebookId, app.Server.State.Find("linker").AppleId));
            Assert.Contains("Button_DisconnectAppleId", screen);
            app.Do("tap Button_DisconnectFacebookProfile", "tap Button_DisconnectAppleId");
            Assert.Equal((null, null), (app.Server.State.Find("linker").FacebookId, app.Server.State.Find("linker").AppleId));
            // Going back twice must return to the welcome with the username.
            Assert.Contains("== Welcome, linker ==", app.Do("back", "back"));
        }

        [Fact]
        public void ProfileChangesUsernameNewsletterAndEmail()
        {
            Login("subscriber", "subscriber-pass");
            Assert.Contains("Subscribed until 01/01/2030", app.Do("tap Profile"));
            app.Start("{}");
            SignUp("renamer", "renamer@mail.example");
            // "renamed" answers the prompt for the new username, and the profile heading shows it
            // at once.
            Assert.Contains("Profile of renamed", app.Do("OK", "tap Profile", "tap Button_ChangeUsername", "renamed"));
            Assert.Contains("Button_UnsubscribeNewsletter", app.Do("tap Button_SubscribeNewsletter"));
            Assert.Contains("Button_SubscribeNewsletter", app.Do("tap Button_UnsubscribeNewsletter"));
            // Changing the email needs the account password.
            app.Do("tap Button_UpdateEmail", "new@mail.example", "type Entry_Password = renamer-pass", "tap Button_Continue");
            Assert.Equal("new@mail.example", app.Server.State.Find("renamed").Email);
        }

        [Fact]
        public void ProfileSetsAndChangesThePassword()
        {
            Environment.SetEnvironmentVariable("DRABEFEN_FACEBOOK_USER", "fb-pw");
            app.Do("tap Button_FacebookSignUp", "type Entry_Username = passwordless", "toggle CheckBox_TermsAndConditions", "tap Sign up");
            app.Do("tap Profile", "tap Button_SetPassword", "type Entry_Password = first-pass", "type Entry_Password_Repeat = first-pass", "tap Button_Continue");
            // The server keeps the password hash in lowercase, so the expected value is lowercased
            // whatever case GetHash returns.
            Assert.Equal(DrabeFen.SydaRaUtils.GetHash("first-pass").ToLower(), app.Server.State.Find("passwordless").PasswordHash);
            app.Do("tap Button_ChangePassword", "type Entry_OldPassword = first-pass", "type Entry_Password = second-pass", "type Entry_Password_Repeat = second-pass", "tap Button_Continue");
            Assert.Equal(DrabeFen.SydaRaUtils.GetHash("second-pass").ToLower(), app.Server.State.Find("passwordless").PasswordHash);
            // Changing to the same password must neither crash nor leave a popup open.
            string screen = app.Do("tap Button_ChangePassword", "type Entry_OldPassword = second-pass", "type Entry_Password = second-pass", "type Entry_Password_Repeat = second-pass", "tap Button_Continue");
            Assert.DoesNotContain("has stopped", screen);
            Assert.DoesNotContain("-- popup --", screen);
        }

        [Fact]
        public void ProfileResendsActivationAndDeletesTheAccount()
        {
            SignUp("leaver", "leaver@mail.example");
            Assert.Contains("A new activation code has been sent", app.Do("OK", "tap Profile", "tap Button_ActivateAccount"));
            app.Server.Offline = true;
            // The activation code is sent again, this time with the server offline, to check the
            // error message.
            Assert.Contains("The activation code could not be sent.", app.Do("OK", "tap Button_ActivateAccount"));
            app.Server.Offline = false;
            // Deleting the account needs the password and removes the user from the server.
            Assert.Contains("Your account has been deleted.", app.Do("OK", "tap Button_DeleteAccount", "type Entry_Password = leaver-pass", "tap Button_Continue"));
            Assert.Null(app.Server.State.Find("leaver"));
        }

        [Fact]
        public void StatsLoadTheNextPageAndAPartysStandings()
        {
            // This builds 25 closed parties; for i = 3 the result is "Past 3" with code "P003",
            // and veteran scores 3 against Rivals' 12.
            string parties = string.Join(",", Enumerable.Range(1, 25).Select(i => $"{{\"name\":\"Past {i}\",\"code\":\"P{i:D3}\",\"closed\":true,\"date\":\"2026-11-{i:D2}T20:00:00\",\"teams\":[{{\"name\":\"veteran\",\"score\":{i}}},{{\"name\":\"Rivals\",\"score\":12}}]}}"));
            app.Server.State.Seed("{\"parties\":[" + parties + "]}");
            Login("veteran", "veteran-pass");
            // This checks that the stats list reaches the 25th seeded party.
            Assert.Contains("#25:", app.Do("tap Stats"));
            string standings = app.Do("tap Past 3 |");
            Assert.Contains("Rivals", standings);
            Assert.Contains("veteran", standings);
            // The weak reference is taken while the standings page is on top, and it does not
            // itself keep the page alive.
            WeakReference standingsPage = TopPage();
            app.Do("back");
            // Two collections with finalizers run in between free anything waiting on
            // finalization, so a page still alive after back means something still holds it, for
            // example an event handler that was never removed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(standingsPage.IsAlive);
            // The standings open again after the earlier page was collected.
            Assert.Contains("Rivals", app.Do("tap Past 3 |"));
        }

        private WeakReference TopPage() => new WeakReference(host.App.MainPage.Navigation.NavigationStack.Last());
    }
}
