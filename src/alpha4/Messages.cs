/*
 * Wire shapes for the shared message store: a status string and a dictionary of messages keyed by
 * message id, each carrying its text and sender peer id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Alpha4;

public class Messages
{
    public class RootObject
    {
        [JsonProperty("status")]
        public string Status { get; set; } = "ok";

        [JsonProperty("messages")]
        public Dictionary<string, Message> Messages { get; set; } = new Dictionary<string, Message>();
    }

    public class Message
    {
        [JsonProperty("message")]
        public string message { get; set; }

        [JsonProperty("peer_id")]
        public string peer_id { get; set; }
    }

}
