// Stand-in for the message bus library's service: one connection to the RabbitMQ broker named by
// the setting BUS_HOST (default localhost), all services sharing one topic exchange.
using System;
using System.Collections.Generic;
using System.Text;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using RabbitMQ.Client;

namespace NationalInstruments.Skyline.MessageBus
{
    public class MessageServiceBuilder
    {
        public MessageServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string? InstanceName { get; set; }
        public MessageSubscriberBuilder? SubscriberBuilder { get; set; }
    }

    public class MessageService : ITraceLoggerProvider, IDisposable
    {
        internal const string Exchange = "messagebus";
        /// <summary>Routing keys of broadcasts start with this; requests' with their service's name.</summary>
        internal const string BroadcastPrefix = "Broadcast";
        private readonly IConnection _connection;
        private readonly IModel _publishChannel;

        public MessageService(MessageServiceBuilder builder)
        {
            TraceLogger = new ConsoleTraceLogger(builder.Name);
            var factory = new ConnectionFactory { HostName = Environment.GetEnvironmentVariable("BUS_HOST") ?? "localhost" };
            _connection = factory.CreateConnection(GetFullName(builder.Name, builder.InstanceName ?? string.Empty));
            _publishChannel = _connection.CreateModel();
            _publishChannel.ExchangeDeclare(Exchange, ExchangeType.Topic);
            if (builder.SubscriberBuilder != null)
            {
                Subscriber = CreateSubscriber(builder.SubscriberBuilder);
            }
        }

        public ITraceLogger TraceLogger { get; set; }
        public MessageSubscriber Subscriber { get; } = null!;

        public static string GetUniqueInstanceName() => Guid.NewGuid().ToString("N");

        public static string GetFullName(string name, string instanceName) => $"{name}.{instanceName}";

        /// <summary>Creates a subscriber with its own queue and channel on this service's connection.</summary>
        public MessageSubscriber CreateSubscriber(MessageSubscriberBuilder builder)
        {
            return new MessageSubscriber(builder, _connection.CreateModel(), this);
        }

        /// <summary>Sends a request to its service, or a broadcast to all that bound its type.</summary>
        public void Publish(Message message)
        {
            var type = message.GetType();
            var request = message as RequestMessage;
            var prefix = request == null ? BroadcastPrefix : type.Namespace!.Substring(type.Namespace.LastIndexOf('.') + 1).Replace("Messages", string.Empty);
            Send(Exchange, $"{prefix}.{type.Name}", message, request?.ReplyTo, request?.CorrelationId, request?.Header.ApiKey);
        }

        public void PublishResponse(ResponseMessage response) => PublishRouted(response);

        /// <summary>Sends a message straight to its reply-to queue, if it has one.</summary>
        public void PublishRouted(RoutedMessage message)
        {
            if (message.ReplyTo != null)
            {
                Send(string.Empty, message.ReplyTo, message, null, message.CorrelationId, null);
            }
        }

        public void Dispose()
        {
            _connection.Close();
            _connection.Dispose();
        }

        private void Send(string exchange, string routingKey, Message message, string? replyTo, string? correlationId, string? apiKey)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, Message.JsonSettings));
            lock (_publishChannel)
            {
                var properties = _publishChannel.CreateBasicProperties();
                properties.Type = message.GetType().Name;
                properties.ContentType = "application/json";
                properties.ReplyTo = replyTo;
                properties.CorrelationId = correlationId;
                if (apiKey != null)
                {
                    properties.Headers = new Dictionary<string, object> { ["apiKey"] = apiKey };
                }
                _publishChannel.BasicPublish(exchange, routingKey, properties, body);
            }
        }
    }
}
