/*
 * Defines the requests a websocket client sends, each made of a header and a typed body. A
 * subscribe request carries an alias, the tags, an optional workspace and options. Unsubscribe,
 * heartbeat and query-values requests each carry only a list of subscription ids. The request
 * classes add no members: each fixes WebsocketMessage's body type so that a message can be read as
 * its own class.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.TagSubscription.WebsocketMessages
{
    /// <summary>
    /// Body of a websocket subscribe request.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WebsocketSubscribeRequestBody
    {
        public string Alias { get; set; }
        public List<string> Tags { get; set; }
        /// <summary>
        /// Null for the caller's default workspace.
        /// </summary>
        public string Workspace { get; set; }
        public SubscriptionOptions Options { get; set; }
    }

    /// <summary>
    /// Body of a websocket request that names subscriptions.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WebsocketSubscriptionIdsRequestBody
    {
        public List<string> SubscriptionIds { get; set; }
    }

    public class WebsocketSubscribeRequest : WebsocketMessage<WebsocketSubscribeRequestBody>
    {
    }

    /// <summary>
    /// These three requests have the same body shape, so their JSON differs only in the header's
    /// Action.
    /// </summary>
    public class WebsocketUnsubscribeRequest : WebsocketMessage<WebsocketSubscriptionIdsRequestBody>
    {
    }

    public class WebsocketSubscriptionHeartbeatRequest : WebsocketMessage<WebsocketSubscriptionIdsRequestBody>
    {
    }

    public class WebsocketQueryValuesRequest : WebsocketMessage<WebsocketSubscriptionIdsRequestBody>
    {
    }
}
