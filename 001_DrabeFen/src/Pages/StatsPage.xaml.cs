/*
 * Shows the signed-in player's totals. It fetches a semicolon-separated key=value reply from the
 * game server and writes the values into four labels, while the list of past team games binds to
 * the view model set as binding context. The page hooks the application-wide PageAppearing event,
 * so each time it comes into view the stats are fetched again and the list selection is cleared.
 * Choosing a list item pushes a standings page for that game's id.
 */
using DrabeFen.Resx;
using DrabeFen.ViewModels;
using System;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrabeFen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatsPage : ContentPage
    {
        public StatsPage()
        {
            InitializeComponent();

            BindingContext = new TeamPartyResultsViewModel();

            // PageAppearing fires for every page in the app, so OnPageAppearing only acts when the
            // appearing page is this one.
            Xamarin.Forms.Application.Current.PageAppearing += OnPageAppearing;
        }

        /// <summary>
        /// The page listens to PageAppearing only while it is shown, so a closed page is not kept
        /// alive by the application; it listens again before the event of its next appearance.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Xamarin.Forms.Application.Current.PageAppearing -= OnPageAppearing;
            Xamarin.Forms.Application.Current.PageAppearing += OnPageAppearing;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Xamarin.Forms.Application.Current.PageAppearing -= OnPageAppearing;
        }

        public void OnPageAppearing(object sender, Page e)
        {
            if (e == this)
            {
                UpdateStats();
                // Clearing the selection lets the same game be picked again after returning from
                // its standings page; the null selection this causes is skipped by the
                // ItemSelected handler.
                ListView_TeamParties.SelectedItem = null;
            }
        }

        private async void UpdateStats()
        {
            // The username is URL-encoded, but the session id is appended as it is.
            string url_params = "user=" + System.Web.HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) + "&sid=" + SydaRaSession.GetInstance().SessionId;

            try
            {
                using HttpClient client = new HttpClient();

                HttpResponseMessage response = await client.GetAsync("https://www.trivia-app.example/mobile/get_party_stats.php?" + url_params);

                string responseString = await response.Content.ReadAsStringAsync();

                // Newlines are removed before splitting so a trailing newline cannot stick to the
                // last value, e.g. "wins=3;parties=10;score=420;position=25\n" yields four clean
                // pairs.
                responseString = responseString.Replace("\n", "");

                string[] responseLines = responseString.Split(';');

                int? games_won = null;
                int? games = null;
                int? score = null;
                int? position = null;

                foreach (string responseLine in responseLines)
                {
                    var keyValue = responseLine.Split('=');

                    // Unrecognised keys are ignored, and a repeated key keeps its last value.
                    switch(keyValue[0])
                    {
                        // An ERR pair stops processing at once, even if stat pairs were already
                        // read; only "session" has its own message.
                        case "ERR":
                            string error = AppResources.Err_Unknown;

                            switch(keyValue[1])
                            {
                                case "session":
                                    error = AppResources.Err_Session;
                                    break;
                            }

                            await DisplayAlert(AppResources.Error, error, AppResources.Ok);
                            return;
                        case "wins":
                            games_won = int.Parse(keyValue[1]);
                            break;
                        case "parties":
                            games = int.Parse(keyValue[1]);
                            break;
                        case "score":
                            score = int.Parse(keyValue[1]);
                            break;
                        case "position":
                            position = int.Parse(keyValue[1]);
                            break;
                    }
                }

                // All four keys must be present, otherwise the page reports an error and pops
                // itself off the navigation stack.
                if (games_won == null || games == null || score == null || position == null)
                {
                    await DisplayAlert(AppResources.Error, AppResources.Err_GenericStats, AppResources.Ok);
                    await Navigation.PopAsync();
                    return;
                }

                Label_PartiesPlayedValue.Text = "" + games;
                Label_PartiesWonValue.Text = "" + games_won;

                // With zero games, the averages would divide by zero, so dashes are shown instead.
                if(games == 0.0)
                {
                    Label_AveragePositionValue.Text = "-";
                    Label_AverageScoreValue.Text = "-";
                }
                else
                {
                    // Position and score arrive as totals and are divided by games, e.g. position
                    // 25 over 10 games shows "2.5" and score 420 shows "42.0".
                    Label_AveragePositionValue.Text = ((float)position / (float)games).ToString("0.0");
                    Label_AverageScoreValue.Text = ((float)score / (float)games).ToString("0.0");
                }
            }
            catch (Exception )
            {
                // Network errors and int.Parse failures on a malformed number end here, and the
                // page stays open.
                await DisplayAlert(AppResources.Error, AppResources.Err_GenericStats, AppResources.Ok);
            }
        }

        private async void ListView_TeamParties_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem != null)
            {
                // The cast relies on the bound TeamPartyResults items being TeamPartyResultModel
                // instances.
                var item = (DrabeFen.Models.TeamPartyResultModel)e.SelectedItem;

                await Navigation.PushAsync(new PartyStandingsPage(item.PartyId));
            }
        }
    }
}
