// Stand-in for the message library's tag subscription messages. Their bodies read and write
// camelCase JSON wherever they are serialized.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages
{
    public class TagSubscriptionCommunicatorSubscribeRequest : RequestMessage
    {
        public string? Alias { get; set; }
        public List<string>? Tags { get; set; }
        /// <summary>Null for the caller's default workspace.</summary>
        public string? Workspace { get; set; }
        public SubscriptionOptions? Options { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TagSubscriptionCommunicatorSubscribeResponseBody
    {
        public string SubscriptionId { get; set; } = string.Empty;
        public string? Alias { get; set; }
        public List<string> NonexistentTags { get; set; } = new List<string>();
    }

    public class TagSubscriptionCommunicatorSubscribeResponse : ResponseMessage<TagSubscriptionCommunicatorSubscribeResponseBody>
    {
        public TagSubscriptionCommunicatorSubscribeResponse()
        {
        }

        public TagSubscriptionCommunicatorSubscribeResponse(IRoutingSource request, Error error) : base(request, error)
        {
        }

        public TagSubscriptionCommunicatorSubscribeResponse(IRoutingSource request, string subscriptionId, string? alias, List<string> nonexistentTags)
            : base(request, new TagSubscriptionCommunicatorSubscribeResponseBody { SubscriptionId = subscriptionId, Alias = alias, NonexistentTags = nonexistentTags })
        {
        }
    }

    public class TagSubscriptionCommunicatorGetSubscriptionRequest : RequestMessage
    {
        public string SubscriptionId { get; set; } = string.Empty;
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TagSubscriptionCommunicatorGetSubscriptionResponseBody
    {
        public bool ValidSubscription { get; set; }
        public string? Alias { get; set; }
        public SubscriptionOptions? Options { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public string? Workspace { get; set; }
        public string? Owner { get; set; }
    }

    public class TagSubscriptionCommunicatorGetSubscriptionResponse : ResponseMessage<TagSubscriptionCommunicatorGetSubscriptionResponseBody>
    {
        public TagSubscriptionCommunicatorGetSubscriptionResponse()
        {
        }

        public TagSubscriptionCommunicatorGetSubscriptionResponse(IRoutingSource request, Error error) : base(request, error)
        {
        }

        public TagSubscriptionCommunicatorGetSubscriptionResponse(IRoutingSource request, bool validSubscription, string? alias,
            SubscriptionOptions? options, List<string> tags, string? workspace, string? owner)
            : base(request, new TagSubscriptionCommunicatorGetSubscriptionResponseBody
            {
                ValidSubscription = validSubscription,
                Alias = alias,
                Options = options,
                Tags = tags,
                Workspace = workspace,
                Owner = owner,
            })
        {
        }
    }

    public class TagSubscriptionCommunicatorGetSubscriptionsRequest : RequestMessage
    {
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TagSubscriptionCommunicatorGetSubscriptionsResponseBody
    {
        public List<string> SubscriptionIds { get; set; } = new List<string>();
    }

    public class TagSubscriptionCommunicatorGetSubscriptionsResponse : ResponseMessage<TagSubscriptionCommunicatorGetSubscriptionsResponseBody>
    {
        public TagSubscriptionCommunicatorGetSubscriptionsResponse()
        {
        }

        public TagSubscriptionCommunicatorGetSubscriptionsResponse(IRoutingSource request, Error error) : base(request, error)
        {
        }

        public TagSubscriptionCommunicatorGetSubscriptionsResponse(IRoutingSource request, List<string> subscriptionIds)
            : base(request, new TagSubscriptionCommunicatorGetSubscriptionsResponseBody { SubscriptionIds = subscriptionIds })
        {
        }
    }

    /// <summary>A request that names subscriptions: unsubscribe, heartbeat and get updates.</summary>
    public class TagSubscriptionCommunicatorSubscriptionIdsRequest : RequestMessage
    {
        public List<string> SubscriptionIds { get; set; } = new List<string>();
    }

    public class TagSubscriptionCommunicatorUnsubscribeRequest : TagSubscriptionCommunicatorSubscriptionIdsRequest
    {
    }

    public class TagSubscriptionCommunicatorSubscriptionHeartbeatRequest : TagSubscriptionCommunicatorSubscriptionIdsRequest
    {
    }

    public class TagSubscriptionCommunicatorGetUpdatesRequest : TagSubscriptionCommunicatorSubscriptionIdsRequest
    {
    }

    /// <summary>The ids of a request that were unknown or not the caller's.</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class TagSubscriptionCommunicatorInvalidIdsResponseBody
    {
        public List<string> InvalidSubscriptionIds { get; set; } = new List<string>();
    }

    public class TagSubscriptionCommunicatorUnsubscribeResponseBody : TagSubscriptionCommunicatorInvalidIdsResponseBody
    {
    }

    public class TagSubscriptionCommunicatorSubscriptionHeartbeatResponseBody : TagSubscriptionCommunicatorInvalidIdsResponseBody
    {
    }

    public class TagSubscriptionCommunicatorGetUpdatesResponseBody : TagSubscriptionCommunicatorInvalidIdsResponseBody
    {
        public List<SubscriptionUpdate> Updates { get; set; } = new List<SubscriptionUpdate>();
    }

    public class TagSubscriptionCommunicatorUnsubscribeResponse : ResponseMessage<TagSubscriptionCommunicatorUnsubscribeResponseBody>
    {
        public TagSubscriptionCommunicatorUnsubscribeResponse()
        {
        }

        public TagSubscriptionCommunicatorUnsubscribeResponse(IRoutingSource request, Error error) : base(request, error)
        {
        }

        public TagSubscriptionCommunicatorUnsubscribeResponse(IRoutingSource request, List<string> invalidSubscriptionIds)
            : base(request, new TagSubscriptionCommunicatorUnsubscribeResponseBody { InvalidSubscriptionIds = invalidSubscriptionIds })
        {
        }
    }

    public class TagSubscriptionCommunicatorSubscriptionHeartbeatResponse : ResponseMessage<TagSubscriptionCommunicatorSubscriptionHeartbeatResponseBody>
    {
        public TagSubscriptionCommunicatorSubscriptionHeartbeatResponse()
        {
        }

        public TagSubscriptionCommunicatorSubscriptionHeartbeatResponse(IRoutingSource request, Error error) : base(request, error)
        {
        }

        public TagSubscriptionCommunicatorSubscriptionHeartbeatResponse(IRoutingSource request, List<string> invalidSubscriptionIds)
            : base(request, new TagSubscriptionCommunicatorSubscriptionHeartbeatResponseBody { InvalidSubscriptionIds = invalidSubscriptionIds })
        {
        }
    }

    public class TagSubscriptionCommunicatorGetUpdatesResponse : ResponseMessage<TagSubscriptionCommunicatorGetUpdatesResponseBody>
    {
        public TagSubscriptionCommunicatorGetUpdatesResponse()
        {
        }

        public TagSubscriptionCommunicatorGetUpdatesResponse(IRoutingSource request, Error error) : base(request, error)
        {
        }

        public TagSubscriptionCommunicatorGetUpdatesResponse(IRoutingSource request, List<SubscriptionUpdate> updates, List<string> invalidSubscriptionIds)
            : base(request, new TagSubscriptionCommunicatorGetUpdatesResponseBody { Updates = updates, InvalidSubscriptionIds = invalidSubscriptionIds })
        {
        }
    }

    /// <summary>A websocket client's JSON message, as UTF-8 bytes.</summary>
    public class TagSubscriptionCommunicatorMessageWrapperRequest : RequestMessage
    {
        public byte[] Body { get; set; } = new byte[0];
    }

    /// <summary>The JSON reply to a websocket client's message, as UTF-8 bytes.</summary>
    public class TagSubscriptionCommunicatorMessageWrapperResponse : ResponseMessage<byte[]>
    {
        public TagSubscriptionCommunicatorMessageWrapperResponse()
        {
        }

        public TagSubscriptionCommunicatorMessageWrapperResponse(IRoutingSource request, Error error) : base(request, error)
        {
        }

        public TagSubscriptionCommunicatorMessageWrapperResponse(IRoutingSource request, byte[] body) : base(request, body)
        {
        }
    }

    /// <summary>Updates pushed to a subscription's reply-to queue.</summary>
    public class TagSubscriptionCommunicatorPushedUpdateRoutedMessage : RoutedMessage
    {
        public TagSubscriptionCommunicatorPushedUpdateRoutedMessage()
        {
        }

        public TagSubscriptionCommunicatorPushedUpdateRoutedMessage(IRoutingSource source, List<SubscriptionUpdate> updates) : base(source)
        {
            Updates = updates;
        }

        public List<SubscriptionUpdate> Updates { get; set; } = new List<SubscriptionUpdate>();
    }
}
