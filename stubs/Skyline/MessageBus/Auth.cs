// Plain stand-in for the sign-in service: an API key is looked up in ApiKeys.json beside the
// program; a missing or unknown key is Unauthenticated.
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus.Auth
{
    public enum AuthStatus
    {
        Unauthenticated,
        Completed,
    }

    public class UserInfo
    {
        public string Id { get; set; } = string.Empty;
    }

    public class WorkspaceInfo
    {
        public string Id { get; set; } = string.Empty;
    }

    /// <summary>Who sent a message, and what they may do.</summary>
    public class AuthResult
    {
        public AuthStatus Status { get; set; }
        public UserInfo? User { get; set; }
        public WorkspaceInfo? DefaultWorkspace { get; set; }
        public List<Policy> Policies { get; set; } = new List<Policy>();
    }

    public class ApiKeyAuthHandler : IAuthHandler
    {
        private static readonly Lazy<Dictionary<string, AuthResult>> Keys = new Lazy<Dictionary<string, AuthResult>>(LoadKeys);

        private readonly ITraceLoggerProvider _traceLoggerProvider;

        public ApiKeyAuthHandler(ITraceLoggerProvider traceLoggerProvider)
        {
            _traceLoggerProvider = traceLoggerProvider;
        }

        public AuthResult Authenticate(string? apiKey)
        {
            if (apiKey != null && Keys.Value.TryGetValue(apiKey, out var known))
            {
                return known;
            }

            var logger = _traceLoggerProvider.TraceLogger;
            logger.Log(logger.MakeTracePoint("Auth"), "Unknown or missing API key");
            return new AuthResult();
        }

        private static Dictionary<string, AuthResult> LoadKeys()
        {
            var keys = JsonConvert.DeserializeObject<Dictionary<string, AuthResult>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ApiKeys.json")))!;
            foreach (var result in keys.Values)
            {
                result.Status = AuthStatus.Completed;
            }
            return keys;
        }
    }
}
