using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.TagSubscription
{
    /// <summary>
    /// The routing source used for messages processed by the subscription store
    /// </summary>
    internal class SubscriptionRoutingSource : IRoutingSource
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="replyTo">The source to reply to</param>
        public SubscriptionRoutingSource(string replyTo)
        {
            // CorrelationId is never assigned and stays null; only ReplyTo is carried.
            ReplyTo = replyTo;
        }

        /// <summary>
        /// Unused
        /// </summary>
        public string CorrelationId { get; }

        /// <summary>
        /// The source to reply to
        /// </summary>
        public string ReplyTo { get; set; }
    }
}
