// Tests of the rules, branches and error replies that the jobs rest on, through the app's pages.
using System;
using Xunit;

namespace DrabeFen.Tests
{
    [Collection("app")]
    public class RuleTests
    {
        /// <summary>
        /// Shared through the "app" collection, so every test class in that collection sees the
        /// same fixture and its server state.
        /// </summary>
        private readonly AppFixture app;

        /// <summary>
        /// xUnit builds a new instance per test, so this runs before each test. It clears any Apple
        /// ID a previous test left on the shared server and restarts the app with an empty settings
        /// object, so each test begins on the start screen.
        /// </summary>
        public RuleTests(AppFixture app)
        {
            this.app = app;
            app.Server.AppleId = null;
            app.Start("{}");
        }

        /// <summary>
        /// Each row breaks one sign-up rule while the other fields stay valid, and names the text
        /// the reply must contain. The last row is valid input with the username quizfan, which the
        /// server already holds.
        /// </summary>
        [Theory]
        [InlineData("", "long-enough", "long-enough", "a@b.example", true, "at least 4 characters")]
        [InlineData("someone", "short", "short", "a@b.example", true, "at least 8 characters")]
        [InlineData("someone", " padded-pass", " padded-pass", "a@b.example", true, "must not start or end with a space")]
        [InlineData("someone", "long-enough", "other-one", "a@b.example", true, "passwords do not match")]
        [InlineData("someone", "long-enough", "long-enough", "", true, "Please enter your email address.")]
        [InlineData("someone", "long-enough", "long-enough", "not-an-email", true, "email address is not valid")]
        [InlineData("someone", "long-enough", "long-enough", "a@b.example", false, "accept the terms")]
        [InlineData("quizfan", "long-enough", "long-enough", "a@b.example", true, "already in use")]
        public void SignUpChecksItsInput(string user, string password, string repeat, string email, bool terms, string error)
        {
            app.Do("tap Button_EmailSignup", "type Entry_Username = " + user, "type Entry_Password = " + password,
                "type Entry_RepeatPassword = " + repeat, "type Entry_EmailAddress = " + email);
            // Skipping the toggle leaves the terms unaccepted, which is the case the row with
            // terms false checks.
            if (terms)
                app.Do("toggle CheckBox_TermsAndConditions");
            Assert.Contains(error, app.Do("tap Sign up"));
        }

        [Fact]
        public void TermsLinkOpensTheTermsAddress()
        {
            // Opening the terms link is seen only as a line written to the console, so Console.Out
            // is captured for that one step.
            var output = new System.IO.StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                app.Do("tap Button_EmailSignup", "tap terms and conditions");
            }
            finally
            {
                // Restored in finally so a failing step cannot leave later tests writing into this
                // writer.
                Console.SetOut(console);
            }
            Assert.Contains("Launcher opens https://www.triviahost.example/terms.php", output.ToString());
        }

        [Fact]
        public void LoginAndPartyErrorRepliesShowTheirTexts()
        {
            Assert.Contains("This username does not exist.", app.Do("tap Button_EmailLogin", "type Entry_Username = nobody", "type Entry_Password = whatever-pass", "tap Log in"));
            // OK closes the previous error. The entries keep their text, so only the username
            // changes here, and the old wrong password now meets a real account.
            Assert.Contains("The password is wrong.", app.Do("OK", "type Entry_Username = quizfan", "tap Log in"));
            // The right password with an unknown party code still logs in: after OK the welcome
            // screen appears.
            Assert.Contains("No party has this code.", app.Do("OK", "type Entry_Password = quizfan-pass", "type Entry_PartyCode = ZZ99", "tap Log in"));
            Assert.Contains("Welcome, quizfan", app.Do("OK"));
            // After Remote, the party code is the next step, given as bare text instead of a typed
            // entry.
            Assert.Contains("No party has this code.", app.Do("tap Remote", "ZZ99"));
            Assert.Contains("This party is closed.", app.Do("OK", "tap Remote", "CL00"));
            // Three characters fail the length rule of 4 before any lookup.
            Assert.Contains("The party code must have 4 characters.", app.Do("OK", "tap Remote", "ABC"));
        }

        [Fact]
        public void PasswordRecoveryErrorReplies()
        {
            Assert.Contains("No account has this username.", app.Do("tap Button_EmailLogin", "tap With username", "nobody"));
            Assert.Contains("Several accounts have this email address", app.Do("OK", "tap With email", "twins@mail.example"));
            // twin1 gets past the lookup and reaches the code screen. The all-zero code is then
            // expected to match nothing.
            app.Do("OK", "tap With username", "twin1");
            string screen = app.Do("type Entry_RecoveryCode = 000000", "type Entry_Password = new-pass-1", "type Entry_Password_Repeat = new-pass-1", "tap Button_Continue");
            Assert.Contains("The recovery code was not found.", screen);
        }

        [Fact]
        public void AppleErrorRepliesMapToTheirTexts()
        {
            app.Server.AppleId = "apple-stranger";
            Assert.Contains("Apple could not confirm who you are.", app.Do("tap Button_AppleLogin"));
            app.Do("OK");
            // A new account is linked to the same Apple ID the server returns, so an Apple sign-up
            // with it must be refused.
            app.Server.State.Add("apple-owner").AppleId = "apple-stranger";
            app.Do("tap Button_AppleSignUp", "type Entry_Username = applenew", "toggle CheckBox_TermsAndConditions");
            Assert.Contains("This Apple ID is already linked to an account.", app.Do("tap Sign up"));
        }

        [Fact]
        public void QrCodeMustBeAPartyLink()
        {
            app.Do("tap Button_EmailLogin", "type Entry_Username = quizfan", "type Entry_Password = quizfan-pass", "tap Log in");
            // The camera picture comes from this variable. The link has the party path but a
            // different host, so it is rejected.
            Environment.SetEnvironmentVariable("DRABEFEN_CAMERA_PICTURE", AppFixture.QrPicture("https://elsewhere.example/p/index.php?code=QR55"));
            Assert.Contains("This QR code is not a party link.", app.Do("tap ImageButton_QRCode"));
            // With the camera denied, even a valid party link leaves the user on the welcome
            // screen.
            Environment.SetEnvironmentVariable("DRABEFEN_CAMERA", "denied");
            Environment.SetEnvironmentVariable("DRABEFEN_CAMERA_PICTURE", AppFixture.QrPicture("https://triviahost.example/p/index.php?code=QR55"));
            try
            {
                Assert.Contains("Welcome, quizfan", app.Do("OK", "tap ImageButton_QRCode"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DRABEFEN_CAMERA", null);
            }
        }

        [Fact]
        public void ProfileErrorRepliesShowTheirTexts()
        {
            // Logs in as twin2 so that quizfan, a different existing user, counts as taken.
            app.Do("tap Button_EmailLogin", "type Entry_Username = twin2", "type Entry_Password = twin-pass-2", "tap Log in", "tap Profile");
            Assert.Contains("already in use", app.Do("tap Button_ChangeUsername", "quizfan"));
            Assert.Contains("The password is wrong.", app.Do("OK", "tap Button_UpdateEmail", "other@mail.example", "type Entry_Password = wrong-pass", "tap Button_Continue"));
        }
    }
}
