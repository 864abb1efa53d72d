// Stand-in for the message bus library's message types. A message travels as camelCase JSON; its
// type name, reply-to queue, correlation id and API key travel as AMQP properties.
using System;
using System.Text;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>Base of every message; a failed request's response carries its Error.</summary>
    public class Message
    {
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() },
        };

        public Error? Error { get; set; }
    }

    /// <summary>The API key that a request is sent with.</summary>
    public class RequestHeader
    {
        public string? ApiKey { get; set; }
    }

    /// <summary>A request to the service named by its namespace (TagInfoMessages: TagInfo).</summary>
    public class RequestMessage : Message, IRoutingSource
    {
        [JsonIgnore] public RequestHeader Header { get; } = new RequestHeader();
        [JsonIgnore] public AuthResult AuthResult { get; set; } = new AuthResult();
        [JsonIgnore] public string? ReplyTo { get; set; }
        [JsonIgnore] public string? CorrelationId { get; set; }
    }

    /// <summary>A message that every service bound to its type receives.</summary>
    public class BroadcastMessage : Message
    {
    }

    /// <summary>A message sent to a routing source's reply-to queue.</summary>
    public class RoutedMessage : Message
    {
        public RoutedMessage()
        {
        }

        protected RoutedMessage(IRoutingSource source)
        {
            ReplyTo = source.ReplyTo;
            CorrelationId = source.CorrelationId;
        }

        [JsonIgnore] public string? ReplyTo { get; }
        [JsonIgnore] public string? CorrelationId { get; }
    }

    /// <summary>The reply to a request, sent to its reply-to queue with its correlation id.</summary>
    public class ResponseMessage : RoutedMessage
    {
        public ResponseMessage()
        {
        }

        protected ResponseMessage(IRoutingSource request, Error? error = null) : base(request)
        {
            Error = error;
        }
    }

    /// <summary>A response whose content is one body object.</summary>
    public class ResponseMessage<TBody> : ResponseMessage
    {
        public ResponseMessage()
        {
        }

        protected ResponseMessage(IRoutingSource request, Error error) : base(request, error)
        {
        }

        protected ResponseMessage(IRoutingSource request, TBody body) : base(request)
        {
            Body = body;
        }

        public TBody? Body { get; set; }
    }

    /// <summary>A message as it came off the bus, before it is read as its type.</summary>
    public class GenericMessage
    {
        private readonly Lazy<Error?> _error;

        public GenericMessage(string? type, byte[] body, string? replyTo, string? correlationId, string? apiKey, AuthResult? authResult)
        {
            Type = type;
            Body = Encoding.UTF8.GetString(body);
            ReplyTo = replyTo;
            CorrelationId = correlationId;
            ApiKey = apiKey;
            AuthResult = authResult ?? new AuthResult();
            _error = new Lazy<Error?>(() => To<Message>().Error);
        }

        public string? Type { get; }
        public string Body { get; }
        public string? ReplyTo { get; }
        public string? CorrelationId { get; }
        public string? ApiKey { get; }
        public AuthResult AuthResult { get; }
        public Error? Error => _error.Value;
        public bool HasError => Error != null;

        /// <summary>Reads the body as T; a request also gets the transport's key, auth result and routing.</summary>
        public T To<T>() where T : Message
        {
            var message = JsonConvert.DeserializeObject<T>(Body, Message.JsonSettings)!;
            if (message is RequestMessage request)
            {
                request.Header.ApiKey = ApiKey;
                request.AuthResult = AuthResult;
                request.ReplyTo = ReplyTo;
                request.CorrelationId = CorrelationId;
            }
            return message;
        }
    }
}
