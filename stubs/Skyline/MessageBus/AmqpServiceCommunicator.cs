// Stand-in for the message bus library's request sender. The reply to a request is awaited for
// BUS_REQUEST_TIMEOUT_SECONDS (default 10), as the setting was when the communicator was created.
using System;
using System.Globalization;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.MessageBus
{
    public class AmqpServiceCommunicator : IAmqpServiceCommunicator
    {
        private readonly MessageSubscriber _instanceSubscriber;
        private readonly MessageService _messageService;
        private readonly TimeSpan _timeout;

        /// <param name="workSubscriber">The service's work subscriber; requests need only the instance subscriber.</param>
        /// <param name="instanceSubscriber">Receives the replies; it must be handling messages.</param>
        /// <param name="messageService">Sends the requests.</param>
        public AmqpServiceCommunicator(MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, MessageService messageService)
        {
            _instanceSubscriber = instanceSubscriber;
            _messageService = messageService;
            var seconds = Environment.GetEnvironmentVariable("BUS_REQUEST_TIMEOUT_SECONDS") ?? "10";
            _timeout = TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture));
        }

        public GenericMessage? PublishRequest(RequestMessage request)
        {
            request.ReplyTo = _instanceSubscriber.Name;
            request.CorrelationId = Guid.NewGuid().ToString();
            return _instanceSubscriber.WaitForReply(request.CorrelationId, () => _messageService.Publish(request), _timeout);
        }

        public void PublishRouted(RoutedMessage message) => _messageService.PublishRouted(message);
    }
}
