/*
 * Describes a team's result at one event. FromJson and the Serialize.ToJson extension both work on
 * whole TeamPartyResultModel arrays, not single items. The JSON keys id, name and dateTime differ
 * from the property names.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace DrabeFen.Models
{
    public class TeamPartyResultModel
    {
        [JsonProperty("id")]
        public int PartyId { get; set; }

        [JsonProperty("name")]
        public string PartyName { get; set; }

        public string FormattedPartyDateTime
        {
            // Shows the date only. The order of day, month and year follows the user's UI culture,
            // for example M/d/yyyy.
            get => PartyDateTime.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern);
        }

        [JsonProperty("dateTime")]
        public DateTime PartyDateTime { get; set; }

        [JsonProperty("score")]
        public int Score { get; set; }

        [JsonProperty("position")]
        public int Position { get; set; }

        public TeamPartyResultModel(int partyId, string partyName, DateTime partyDateTime, int score, int position)
        {
            PartyId = partyId;
            PartyName = partyName;
            PartyDateTime = partyDateTime;
            Score = score;
            Position = position;
        }

        /// <summary>
        /// Expects a top-level JSON array. An empty array gives a zero-length result, and the text
        /// null gives null.
        /// </summary>
        public static TeamPartyResultModel[] FromJson(string json) => JsonConvert.DeserializeObject<TeamPartyResultModel[]>(json, Converter.Settings);
    }

    public static class Serialize
    {
        public static string ToJson(this TeamPartyResultModel[] self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal static class Converter
    {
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
