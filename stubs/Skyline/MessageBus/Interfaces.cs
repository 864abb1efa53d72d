// Stand-in for the message bus library's interfaces.
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>Where a reply or a routed message goes.</summary>
    public interface IRoutingSource
    {
        string? CorrelationId { get; }
        string? ReplyTo { get; }
    }

    /// <summary>Sends requests to other services and routed messages to clients.</summary>
    public interface IAmqpServiceCommunicator
    {
        /// <returns>The reply, or null when none comes within the request timeout.</returns>
        GenericMessage? PublishRequest(RequestMessage request);

        void PublishRouted(RoutedMessage message);
    }

    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);

        void Log(TracePoint tracePoint, string format, params object?[] args);
    }

    /// <summary>Gives the logger of the service that owns a part.</summary>
    public interface ITraceLoggerProvider
    {
        ITraceLogger TraceLogger { get; }
    }

    /// <summary>Decides who sent a message from its API key.</summary>
    public interface IAuthHandler
    {
        AuthResult Authenticate(string? apiKey);
    }
}
