/*
 * Wraps a team's list of event results with a completion flag. The nested results are read with
 * this file's settings, so their dates go through the same UTC-assuming ISO converter.
 */
using Newtonsoft.Json;

namespace DrabeFen.Models
{
    public class TeamPartyResultsModel
    {
        /// <summary>
        /// Comes straight from the "isCompleted" key and is false when that key is absent.
        /// </summary>
        [JsonProperty("isCompleted")]
        public bool IsCompleted { get; set; }

        [JsonProperty("results")]
        public TeamPartyResultModel[] Results { get; set; }

        public TeamPartyResultsModel(bool isCompleted, TeamPartyResultModel[] results)
        {
            IsCompleted = isCompleted;
            Results = results;
        }

        public static TeamPartyResultsModel FromJson(string json) => JsonConvert.DeserializeObject<TeamPartyResultsModel>(json, TeamPartyResultsConverter.Settings);
    }

    public static class TeamPartyResultsSerialize
    {
        public static string ToJson(this TeamPartyResultsModel self) => JsonConvert.SerializeObject(self, TeamPartyResultsConverter.Settings);
    }

    internal static class TeamPartyResultsConverter
    {
        /// <summary>
        /// These settings are kept apart from the identical ones in the other files. A change here
        /// affects only this wrapper's FromJson and ToJson, not TeamPartyResultModel.FromJson.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter
                {
                    DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal
                },
            }
        };
    }
}
