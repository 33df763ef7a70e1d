/*
 * Lets a player create a quiz account through Facebook or Apple sign-in. The constructor stores
 * which provider was chosen. When the page appears, the title is set from that choice, and for
 * Apple the profile-picture row is hidden. Pressing sign up checks the trimmed username length and
 * the terms box, then asks the server whether the name is free. It then branches to the
 * provider-specific method. Each method ends by passing the username and the new session id to
 * SydaRaSession.GetInstance().SetSession.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Input;
using Plugin.FacebookClient;
using DrabeFen.Data;
using DrabeFen.Resx;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ThirdPartyRegistrationPage : ContentPage
	{
		/// <summary>
		/// Set once by the caller; it picks the page title, the visible rows and the sign-up
		/// branch.
		/// </summary>
		ThirdPartyRegistrationType thirdPartyRegistrationType;

		public ThirdPartyRegistrationPage(ThirdPartyRegistrationType thirdPartyRegistrationType)
		{
			InitializeComponent();
			this.thirdPartyRegistrationType = thirdPartyRegistrationType;

			// This application-wide event fires for every page that appears, which is why the
			// handler compares the page with this.
			Application.Current.PageAppearing += OnPageAppearing;
			// Same upper bound that Button_SignUp_Pressed checks, so typing alone cannot go past
			// 20 characters.
			Entry_Username.MaxLength = App.MAX_USERNAME_LENGTH;

			// The XAML binding to TapCommand resolves against this page.
			BindingContext = this;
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
			if (e==this) {
				switch(thirdPartyRegistrationType) {
					case ThirdPartyRegistrationType.FACEBOOK:
						Title = AppResources.FacebookSignUp;
						break;
					case ThirdPartyRegistrationType.APPLE:
						Title = AppResources.AppleSignUp;

						Label_UseProfilePicture.IsVisible = false;
						CheckBox_UseProfilePicture.IsVisible = false;
						// Row 3 holds the profile-picture checkbox and label; a zero height
						// removes the gap the hidden controls would leave.
						Grid_Content.RowDefinitions[3].Height = 0;
						break;
				}
			}
		}

		/// <summary>
		/// Opens whatever URL arrives as CommandParameter; the XAML passes the terms-and-conditions
		/// link.
		/// </summary>
		public ICommand TapCommand => new Command<string>( async (url) => {
            await Launcher.OpenAsync(url);
        });

		async void Button_SignUp_Pressed(object sender, EventArgs e)
		{
			// A null entry becomes the empty string, so it fails the length check; for example "
			// ab " trims to "ab", length 2, and is rejected.
			string username = Entry_Username.Text==null?"":Entry_Username.Text.Trim();

			if (username.Length < App.MIN_USERNAME_LENGTH) {
				await DisplayAlert(AppResources.Error, string.Format(AppResources.Err_UsernameTooShort, App.MIN_USERNAME_LENGTH), AppResources.Ok);
				return;
			}

			if (username.Length > App.MAX_USERNAME_LENGTH) {
				await DisplayAlert(AppResources.Error, string.Format(AppResources.Err_UsernameTooLong, App.MAX_USERNAME_LENGTH), AppResources.Ok);
				return;
			}

			if (!CheckBox_TermsAndConditions.IsChecked) {
				await DisplayAlert(AppResources.Error, AppResources.Err_TermsAndConditions, AppResources.Ok);
				return;
			}

			String responseString;
			try {
				HttpClient httpClient = new HttpClient();
				// The newsletter choice goes here as "1" or "0", but the Facebook sign-up request
				// sends it as "yes" or "no".
				HttpResponseMessage httpResponseMessage = await httpClient.GetAsync("https://www.trivia-app.example/mobile/check_username.php?username=" + HttpUtility.UrlEncode(username) + "&newsletter=" + (CheckBox_SubscribeNewsletter.IsChecked?"1":"0"));
				responseString = await httpResponseMessage.Content.ReadAsStringAsync();
			} catch (Exception) {
				await DisplayAlert(AppResources.Error, AppResources.Err_UnableToConnect, AppResources.Ok);
				return;
			}
			// Newlines are removed so that "ok\n" matches; any body other than "ok" or "no" is
			// reported as a connection failure.
			responseString = responseString.Replace("\n", "");
			if (responseString.Equals("no")) {
				await DisplayAlert(AppResources.Error, AppResources.Err_UsernameNotAvailable, AppResources.Ok);
				return;
			} else if (!responseString.Equals("ok")) {
				await DisplayAlert(AppResources.Error, AppResources.Err_UnableToConnect, AppResources.Ok);
				return;
			}


			switch(thirdPartyRegistrationType) {
				case ThirdPartyRegistrationType.FACEBOOK:
					await SignUpWithFacebook(username);
					break;
				case ThirdPartyRegistrationType.APPLE:
					await SignUpWithApple(username);
					break;
			}

		}

		private async Task SignUpWithFacebook(string username)
		{
			// login with facebook
			FacebookResponse<bool> response = await CrossFacebookClient.Current.LoginAsync(new string[] { "email" });

			// if login is successful, proceed with the signup
			switch(response.Status) {
				// Only Completed goes on to the server; any status other than the three cases
				// handled here shows nothing.
				case FacebookActionStatus.Completed:
					try {
						// sign up on the server and retrieve a session id
						HttpClient httpClient = new HttpClient();
						HttpResponseMessage httpResponseMessage = await httpClient.GetAsync("https://www.trivia-app.example/mobile/signup_facebook.php?username=" + HttpUtility.UrlEncode(username) + "&useprofilepicture=" + (CheckBox_UseProfilePicture.IsChecked?"yes":"no") + "&subscribenewsletter=" + (CheckBox_SubscribeNewsletter.IsChecked?"yes":"no") + "&facebookid=" + CrossFacebookClient.Current.ActiveUserId + "&token=" + CrossFacebookClient.Current.ActiveToken + "&language=" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower());
						String responseString = await httpResponseMessage.Content.ReadAsStringAsync();

						// retrieve server result
						responseString = responseString.Replace("\n", "");
						// The reply is read as semicolon-separated key=value pairs, for example
						// "sid=abc;" gives sid "abc". Keys other than ERR and sid are ignored.
						String[] lines = responseString.Split(';');
						string sid = null;

						foreach (String line in lines) {
							String[] keyValue = line.Split('=');

							switch(keyValue[0]) {
								// The first ERR pair ends the sign-up; error codes not listed keep
								// Err_Unknown.
								case "ERR":
									string? errorMessage = AppResources.Err_Unknown;
									switch (keyValue[1]) {
										case "connection":
											errorMessage = AppResources.Err_Connection;
											break;
										case "username":
											errorMessage = AppResources.Err_UsernameNotAvailable;
											break;
										case "facebookIdAlreadyUsed":
											errorMessage = AppResources.Err_FacebookAlreadyUsed;
											break;
										case "facebookIdMismatch":
											errorMessage = AppResources.Err_FacebookIdMismatch;
											break;
										case "insert":
											errorMessage = AppResources.Err_GenericSignUp;
											break;
										case "bannedFacebookEmail":
											errorMessage = AppResources.Err_SignUpBannedFacebookEmail;
											break;
										case "bannedIpAddress":
											errorMessage = AppResources.Err_IpAddressBanned;
											break;
									}

									// The session is closed before the alert is shown.
									await SydaRaSession.GetInstance().CloseSession();
									await DisplayAlert(AppResources.Error, errorMessage, AppResources.Ok);
									return;

								case "sid":
									sid = keyValue[1];
									break;
							}
						}

						// username is never null at this point, so this test in effect requires a
						// sid pair in the reply.
						if (username!=null && sid!=null) {
							// store session
							SydaRaSession.GetInstance().SetSession(username, sid);
						} else {
							await DisplayAlert(AppResources.Error, AppResources.Err_UnableToConnect, AppResources.Ok);
							return;
						}

						// back to landing page
						await Navigation.PopAsync();
					} catch(Exception e) {
						// Any exception from the request or the parsing ends here, and the page
						// stays open.
						await DisplayAlert(AppResources.Error, AppResources.Err_GenericSignUp, AppResources.Ok);
					}
					break;

				case FacebookActionStatus.Unauthorized:
					await DisplayAlert(AppResources.Error, AppResources.Err_Facebook_Unauthorized, AppResources.Ok);
					break;

				case FacebookActionStatus.Error:
					await DisplayAlert(AppResources.Error, AppResources.Err_GenericSignUp, AppResources.Ok);
					break;
			}
		}

		private async Task SignUpWithApple(string username)
		{
			try {
				// The session id is the return value; a failure arrives as an exception whose
				// Message is looked up as a resource key below.
				string sessionID = await App.appleSignInService.RegisterAsync(username, CheckBox_SubscribeNewsletter.IsChecked);

				// store session
				SydaRaSession.GetInstance().SetSession(username, sessionID);

			} catch (Exception error) {
				// retrieve error message and display
				string? errorMessage = AppResources.ResourceManager.GetString(error.Message);
				// Messages with no matching resource fall back to the generic sign-up error.
				if (errorMessage==null)
					errorMessage = AppResources.Err_GenericSignUp;

				// The alert goes to App.SetPendingAlert rather than DisplayAlert, because this
				// page is popped right after.
				App.SetPendingAlert(new AlertData(AppResources.Error, errorMessage, AppResources.Ok));
			}

			// Reached on both success and failure.
			await Navigation.PopAsync();
		}
	}
}
