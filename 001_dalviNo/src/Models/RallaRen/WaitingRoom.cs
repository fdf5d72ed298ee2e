/*
 * Fills waiting-room state from UTF-8 JSON bytes: Parse decodes the text, treats a bare empty
 * array as no waiting room, and otherwise deserializes a fresh WaitingRoom whose type and
 * participant list are copied onto this instance. Each participant's name setter splits a full
 * name into first and last parts.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

namespace dalviNo.Models.RallaRen
{
    public class WaitingRoomParticipant
    {
        private string m_firstName = null;

        [JsonProperty("id")]
        public string ID { get; private set; }

        [JsonProperty("name")]
        public string FirstName
        {
            get => m_firstName;
            // Null clears only the first name. Otherwise the value is split on spaces with empties
            // dropped; two words become first and last, while with more the first word is the
            // first name and the last name is the whole string with that word removed and trimmed,
            // so "Ana Maria Silva" gives "Ana" and "Maria Silva". A single word leaves LastName as
            // it was.
            private set
            {
                if (value == null)
                {
                    m_firstName = null;
                    return;
                }
                string[] splitted = value.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                if (splitted.Length >= 2)
                {
                    m_firstName = splitted[0];
                    if (splitted.Length == 2)
                        this.LastName = splitted[1];
                    else
                        this.LastName = value.Replace(m_firstName, string.Empty).Trim();
                }
                else
                {
                    m_firstName = value;
                }
            }
        }
        public string LastName { get; private set; } = string.Empty;
    }
    public class WaitingRoom : IDataParser
    {

        [JsonProperty("waitingroom")]
        public WaitingRoomType Type { get; set; }

        [JsonProperty("participants")]
        public List<WaitingRoomParticipant> Participants { get; set; }
        public bool Parse(byte[] data)
        {
            string json = Encoding.UTF8.GetString(data);
            if (json == "[]")
            {
                this.Type = WaitingRoomType.None;
                this.Participants = new List<WaitingRoomParticipant>();
            }
            else
            {
                try
                {
                    var parsed = JsonConvert.DeserializeObject<WaitingRoom>(json);
                    this.Type = parsed.Type;
                    // A missing participants array yields an empty list rather than null.
                    this.Participants = parsed.Participants ?? new List<WaitingRoomParticipant>();
                }
                catch (JsonException)
                {
                    // On failure the previous values stay. Only JsonException and its subclasses
                    // are caught; other exceptions propagate.
                    return false;
                }
            }
            return true;
        }
    }
}
