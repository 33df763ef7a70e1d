/*
 * Holds one team's name, score and position within an event, with helpers that read and write it
 * as JSON.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace DrabeFen.Models
{
    public class PartyTeamScoreModel
    {
        [JsonProperty("teamName")]
        public string TeamName { get; set; }

        [JsonProperty("score")]
        public int Score { get; set; }

        [JsonProperty("position")]
        public int Position { get; set; }

        /// <summary>
        /// Json.NET builds instances through this constructor, since there is no parameterless one.
        /// Keys missing from the JSON leave 0 or null.
        /// </summary>
        public PartyTeamScoreModel(string teamName, int score, int position)
        {
            TeamName = teamName;
            Score = score;
            Position = position;
        }

        public static PartyTeamScoreModel FromJson(string json) => JsonConvert.DeserializeObject<PartyTeamScoreModel>(json, Converter.Settings);
    }

    public static class PartyTeamScoreModelSerialize
    {
        public static string ToJson(this PartyTeamScoreModel self) => JsonConvert.SerializeObject(self, PartyTeamScoreModelConverter.Settings);
    }

    internal static class PartyTeamScoreModelConverter
    {
        /// <summary>
        /// Matches the standings settings. Keys such as $id or $type get no special handling, and
        /// dates are parsed only by the ISO converter, which assumes UTC when no offset is given.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter
                {
                    DateTimeStyles = DateTimeStyles.AssumeUniversal
                },
            },
        };
    }
}
