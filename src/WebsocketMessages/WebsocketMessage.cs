using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.TagSubscription.WebsocketMessages
{
    /// <summary>
    /// Header of a websocket message; a response repeats the request's header.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WebsocketMessageHeader
    {
        /// <summary>
        /// subscribe, unsubscribe, heartbeat or query-values
        /// </summary>
        public string Action { get; set; }
        public string Version { get; set; }
        public string CorrelationId { get; set; }
    }

    /// <summary>
    /// A websocket message: a header and a body, in the camelCase names of the store's error replies.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WebsocketMessage<TBody>
    {
        public WebsocketMessageHeader MessageHeader { get; set; }
        public TBody MessageBody { get; set; }
    }

    /// <summary>
    /// A websocket reply, which also tells whether the request succeeded.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WebsocketResponseMessage<TBody> : WebsocketMessage<TBody>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
