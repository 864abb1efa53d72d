// Stand-in for the message library's readers of tag subscription requests.
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionRequestMessages
{
    public static class TagSubscriptionRequestConversions
    {
        public static TagSubscriptionCommunicatorSubscribeRequest ToTagSubscriptionCommunicatorSubscribeRequest(this GenericMessage message) => message.To<TagSubscriptionCommunicatorSubscribeRequest>();
        public static TagSubscriptionCommunicatorGetSubscriptionRequest ToTagSubscriptionCommunicatorGetSubscriptionRequest(this GenericMessage message) => message.To<TagSubscriptionCommunicatorGetSubscriptionRequest>();
        public static TagSubscriptionCommunicatorGetSubscriptionsRequest ToTagSubscriptionCommunicatorGetSubscriptionsRequest(this GenericMessage message) => message.To<TagSubscriptionCommunicatorGetSubscriptionsRequest>();
        public static TagSubscriptionCommunicatorUnsubscribeRequest ToTagSubscriptionCommunicatorUnsubscribeRequest(this GenericMessage message) => message.To<TagSubscriptionCommunicatorUnsubscribeRequest>();
        public static TagSubscriptionCommunicatorGetUpdatesRequest ToTagSubscriptionCommunicatorGetUpdatesRequest(this GenericMessage message) => message.To<TagSubscriptionCommunicatorGetUpdatesRequest>();
        public static TagSubscriptionCommunicatorSubscriptionHeartbeatRequest ToTagSubscriptionCommunicatorSubscriptionHeartbeatRequest(this GenericMessage message) => message.To<TagSubscriptionCommunicatorSubscriptionHeartbeatRequest>();
        public static TagSubscriptionCommunicatorMessageWrapperRequest ToTagSubscriptionCommunicatorMessageWrapperRequest(this GenericMessage message) => message.To<TagSubscriptionCommunicatorMessageWrapperRequest>();
    }
}
