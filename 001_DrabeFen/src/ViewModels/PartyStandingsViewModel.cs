/*
 * Loads a quiz night's standings from the web service and copies its name, formatted date and team
 * scores into bindable properties. LoadStandings builds the query from the shared session's
 * username and session id and sets IsBusy around the request. On any failure it logs the error
 * without rethrowing, so properties not yet assigned keep their earlier values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Net.Http;
using DrabeFen.Models;
using System.Threading.Tasks;
using System.Web;

namespace DrabeFen.ViewModels
{
    public class PartyStandingsViewModel : BaseViewModel
    {

        public string PartyName { get; set; }
        public string FormattedPartyDateTime { get; set; }
        public ObservableCollection<PartyTeamScoreModel> PartyTeamScores { get; set; }

        

        public PartyStandingsViewModel()
        {
            // These values remain on screen until LoadStandings assigns new ones.
            PartyName = "Party name";
            FormattedPartyDateTime = "01/02/03";
            PartyTeamScores = new ObservableCollection<PartyTeamScoreModel>();
        }

        public async Task LoadStandings(int partyId)
        {
            // Only the username is URL-encoded; the session id and the numeric party id are
            // appended as they are.
            string parameters = "user=" + HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username) +
                    "&sid=" + SydaRaSession.GetInstance().SessionId +
                    "&partyId=" + partyId;

            string json = null;

            try {
                IsBusy = true;
                using HttpClient httpClient = new HttpClient();
                json = await httpClient.GetStringAsync("https://www.partyhost.example/mobile/get_party_standings.php?" + parameters);
                PartyStandingsModel party = PartyStandingsModel.FromJson(json);
                PartyName = party.PartyName;
                FormattedPartyDateTime = party.FormattedPartyDateTime;
                // Scores are added without clearing the collection first, so a second load appends
                // its rows after those of the first.
                foreach (PartyTeamScoreModel score in party.Scores)
                {
                    PartyTeamScores.Add(score);
                }

            }
            catch (Exception e)
            {
                // json is still null if the request itself failed, so the raw body is logged only
                // when parsing or copying failed.
                if (json != null)
                {
                    Console.Error.WriteLine("Error processing json: " + json);
                }
                SydaRaUtils.PrintStackTrace(e);
            }
            finally {
                Console.Out.WriteLine("IsBusy = false");
                // This runs on success and on failure, so the busy flag is cleared either way.
                IsBusy = false;
            }
        }
    }
}
