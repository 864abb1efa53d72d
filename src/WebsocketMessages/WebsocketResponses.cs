/*
 * Gives each websocket request action a reply class that adds nothing to WebsocketResponseMessage
 * but fixes its body to the matching TagSubscriptionCommunicator response body; a query-values
 * reply takes the get-updates body.
 */
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;

namespace NationalInstruments.Skyline.TagSubscription.WebsocketMessages
{
    public class WebsocketSubscribeResponseMessage : WebsocketResponseMessage<TagSubscriptionCommunicatorSubscribeResponseBody>
    {
    }

    public class WebsocketUnsubscribeResponseMessage : WebsocketResponseMessage<TagSubscriptionCommunicatorUnsubscribeResponseBody>
    {
    }

    public class WebsocketSubscriptionHeartbeatResponseMessage : WebsocketResponseMessage<TagSubscriptionCommunicatorSubscriptionHeartbeatResponseBody>
    {
    }

    public class WebsocketQueryValuesResponseMessage : WebsocketResponseMessage<TagSubscriptionCommunicatorGetUpdatesResponseBody>
    {
    }
}
