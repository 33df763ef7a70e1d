/*
 * Loads team party results from the game server into an infinite-scroll collection, one page at a
 * time. The collection's load-more hook fetches the next page, starting at the count already
 * received. Its can-load-more hook stops further loads once the server reports completion. The
 * constructor starts the first load, and the command lets the view ask for more.
 */
using Newtonsoft.Json;
using DrabeFen.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Forms;
using Xamarin.Forms.Extended;
using static DrabeFen.SydaRaUtils;

namespace DrabeFen.ViewModels
{
    public class TeamPartyResultsViewModel : BaseViewModel
    {
        private const int PAGE_SIZE = 20;
        /// <summary>
        /// This is the start offset for the next request. It grows by each page's length, for
        /// example 0, then 20, then 40.
        /// </summary>
        private int NPartyResultsRetrieved;
        private bool IsAllPartyResultsRetrieved;

        public InfiniteScrollCollection<TeamPartyResultModel> TeamPartyResults { get; }
        public Command GetTeamPartyResultsCommand { get; }

        public TeamPartyResultsViewModel()
        {
            TeamPartyResults = new InfiniteScrollCollection<TeamPartyResultModel>();

            TeamPartyResults.OnLoadMore = async () => await GetTeamPartyResults();
            TeamPartyResults.OnCanLoadMore = () => !IsAllPartyResultsRetrieved;

            // The task is not awaited, so the constructor returns before any data arrives.
            TeamPartyResults.LoadMoreAsync();

            GetTeamPartyResultsCommand = new Command(async () => await TeamPartyResults.LoadMoreAsync());
        }

        private async Task<TeamPartyResultModel[]> GetTeamPartyResults()
        {
            var resultsToAdd = new TeamPartyResultModel[] { };

            // An empty page adds nothing when loading has already finished.
            if (IsAllPartyResultsRetrieved)
                return resultsToAdd;

            string queryParams = $"user={HttpUtility.UrlEncode(SydaRaSession.GetInstance().Username)}&" +
                    $"sid={SydaRaSession.GetInstance().SessionId}&" +
                    $"start={NPartyResultsRetrieved}&" +
                    $"size={PAGE_SIZE}";
            string json = null;

            try
            {
                Console.WriteLine("IsBusy = true");
                IsBusy = true;

                using var httpClient = new HttpClient();
                string uriString = $"https://www.gameserver.example/mobile/get_team_party_results.php?{queryParams}";
                json = await httpClient.GetStringAsync(uriString);

                TeamPartyResultsModel resultsModel = TeamPartyResultsModel.FromJson(json);

                // Adding the real count rather than PAGE_SIZE keeps the offset right after a short
                // page, for example 20 + 7 = 27.
                NPartyResultsRetrieved += resultsModel.Results.Length;
                // The server's flag, not a short page, decides when loading stops.
                IsAllPartyResultsRetrieved = resultsModel.IsCompleted;

                resultsToAdd = resultsModel.Results;
            }
            catch (Exception ex)
            {
                // On any failure, including bad JSON, neither counter changes and an empty page is
                // returned, so the next load asks for the same offset again.
                if(json != null)
                    Console.Error.WriteLine($"Error processing json: {json}");

                PrintStackTrace(ex);
            }
            finally
            {
                Console.WriteLine("IsBusy = false");
                IsBusy = false;
            }

            return resultsToAdd;
        }
    }
}
