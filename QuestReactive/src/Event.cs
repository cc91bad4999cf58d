/*
 * Holds one telemetry event, with its session, user and machine identifiers and any extra
 * key/value pairs, and turns it into JSON through Json.NET.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Quest.Reactive
{

    [Serializable]
    public class Event
    {
        public Guid SubProductToken { get; set; }

        public Guid SessionId { get; set; }

        public string UserHash { get; set; }

        public string MachineId { get; set; }

        /// <summary>
        /// Written as the enum member's name rather than its number, under the JSON key "Type"
        /// instead of the property name.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("Type")]
        public EventType EventType { get; set; }

        public string Time { get; set; }

        public string Text { get; set; }

        public string Value { get; set; }

        public Dictionary<string, string> AddValues { get; set; } 

        /// <summary>
        /// Uses Json.NET's default settings, so unset reference properties appear in the output as
        /// null.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
