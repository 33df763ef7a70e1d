/*
 * Holds one event's standings (name, date and per-team scores) and converts them to and from JSON
 * through one shared settings object. That object reads dates as UTC and hands them back in local
 * time.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace DrabeFen.Models
{
    public class PartyStandingsModel
    {
        [JsonProperty("partyName")]
        public string PartyName { get; set; }

        public string FormattedPartyDateTime
        {
            // Formats with the UI culture's short date pattern, so no time of day is shown. It has
            // a getter and no JsonProperty, so ToJson also writes it under its own name, but it is
            // never read back.
            get => PartyDateTime.ToString(CultureInfo.CurrentUICulture.DateTimeFormat.ShortDatePattern);
        }

        [JsonProperty("partyDateTime")]
        public DateTime PartyDateTime { get; set; }

        [JsonProperty("scores")]
        public PartyTeamScoreModel[] Scores { get; set; }

        public PartyStandingsModel(string partyName, DateTime partyDateTime, PartyTeamScoreModel[] scores)
        {
            PartyName = partyName;
            PartyDateTime = partyDateTime;
            Scores = scores;
        }

        public static PartyStandingsModel FromJson(string json) => JsonConvert.DeserializeObject<PartyStandingsModel>(json, PartyStandingsModelConverter.Settings);
    }

    public static class PartyStandingsModelSerialize
    {
        public static string ToJson(this PartyStandingsModel self) => JsonConvert.SerializeObject(self, PartyStandingsModelConverter.Settings);
    }

    internal static class PartyStandingsModelConverter
    {
        /// <summary>
        /// DateParseHandling.None keeps date text as plain strings so that only the ISO converter
        /// parses them. AssumeUniversal treats an offset-free 23:30 as UTC, so on a UTC+2 device it
        /// reads as 01:30 local time on the next day.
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
