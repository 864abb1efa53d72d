// Stand-in for the message bus library's subscriber: a queue of its own name, bound to the
// exchange, whose messages are authenticated and handed to the callback of their type.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace NationalInstruments.Skyline.MessageBus
{
    public class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public Func<ITraceLoggerProvider, IAuthHandler>? CreateAuthHandler { get; set; }
    }

    public class MessageSubscriber
    {
        private readonly IModel _channel;
        private readonly MessageService _service;
        private readonly IAuthHandler? _authHandler;
        private readonly Dictionary<string, Action<GenericMessage>> _callbacks = new Dictionary<string, Action<GenericMessage>>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>> _awaitedReplies =
            new ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>>();

        internal MessageSubscriber(MessageSubscriberBuilder builder, IModel channel, MessageService service)
        {
            Name = builder.Name;
            _channel = channel;
            _service = service;
            _authHandler = builder.CreateAuthHandler?.Invoke(service);
            _channel.QueueDeclare(Name, durable: false, exclusive: false, autoDelete: true);
        }

        /// <summary>The name of this subscriber's queue.</summary>
        public string Name { get; }

        /// <summary>Delivers the messages whose routing key matches name.key ("#" for all under name).</summary>
        public void RegisterBinding(string name, string key)
        {
            _channel.QueueBind(Name, MessageService.Exchange, $"{name}.{key}");
        }

        public void RegisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            _callbacks[messageType.Name] = callback;
        }

        public void StartHandlingMessages()
        {
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += (sender, delivery) => Handle(delivery);
            _channel.BasicConsume(Name, autoAck: true, consumer);
        }

        /// <summary>Sends with send, then waits for the reply that carries correlationId.</summary>
        internal GenericMessage? WaitForReply(string correlationId, Action send, TimeSpan timeout)
        {
            var reply = new TaskCompletionSource<GenericMessage>();
            _awaitedReplies[correlationId] = reply;
            send();
            var arrived = reply.Task.Wait(timeout);
            _awaitedReplies.TryRemove(correlationId, out _);
            return arrived ? reply.Task.Result : null;
        }

        private void Handle(BasicDeliverEventArgs delivery)
        {
            var properties = delivery.BasicProperties;
            string? apiKey = null;
            if (properties.Headers?.TryGetValue("apiKey", out var key) == true)
            {
                apiKey = key is byte[] bytes ? Encoding.UTF8.GetString(bytes) : key?.ToString();
            }
            var message = new GenericMessage(properties.Type, delivery.Body.ToArray(), properties.ReplyTo,
                properties.CorrelationId, apiKey, _authHandler?.Authenticate(apiKey));

            var logger = _service.TraceLogger;
            if (message.CorrelationId != null && _awaitedReplies.TryRemove(message.CorrelationId, out var reply))
            {
                reply.SetResult(message);
            }
            else if (message.Type != null && _callbacks.TryGetValue(message.Type, out var callback))
            {
                try
                {
                    callback(message);
                }
                catch (Exception e)
                {
                    logger.Log(logger.MakeTracePoint("Error"), "{0} failed: {1}", message.Type, e);
                }
            }
            else
            {
                logger.Log(logger.MakeTracePoint("Error"), "No handler for message type {0}", message.Type);
            }
        }
    }
}
