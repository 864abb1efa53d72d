// Stand-in for the utilities library: errors, results and console tracing.
using System;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>One kind of error, with the text that a client is shown.</summary>
    public record ErrorCode(int Code, string Name, string Message);

    public class Error
    {
        public Error()
        {
        }

        public Error(ErrorCode code)
        {
            Code = code.Code;
            Name = code.Name;
            Info = code.Message;
        }

        public int Code { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
    }

    /// <summary>A result or the error that took its place.</summary>
    public class ResultTuple<T>
    {
        public ResultTuple(T result)
        {
            Result = result;
        }

        public ResultTuple(Error error)
        {
            Error = error;
        }

        public T Result { get; } = default!;
        public Error? Error { get; }
        public bool HasError => Error != null;
    }

    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode Unauthorized = new ErrorCode(-251041, "Unauthorized", "Unauthorized");
    }

    public class TracePoint
    {
        public TracePoint(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsEnabled => true;
    }

    /// <summary>Writes each trace line to the console.</summary>
    public class ConsoleTraceLogger : ITraceLogger
    {
        private readonly string _source;

        public ConsoleTraceLogger(string source)
        {
            _source = source;
        }

        public TracePoint MakeTracePoint(string name) => new TracePoint(name);

        public void Log(TracePoint tracePoint, string format, params object?[] args)
        {
            var text = args.Length == 0 ? format : string.Format(format, args);
            Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {_source} [{tracePoint.Name}] {text}");
        }
    }
}
