// Stand-in for the message bus library's base of hosted services: an instance subscriber for
// replies, a work subscriber for requests and broadcasts, and configuration read from section files.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.MessageBus
{
    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }
        /// <summary>When true, TrySetConfiguration is given no sections.</summary>
        public bool NoConfigurationRequest { get; set; }
        public List<string> ConfigurationSections { get; set; } = new List<string>();
        public MessageSubscriberBuilder? WorkSubscriberBuilder { get; set; }
    }

    public abstract class ManagedServiceBase : IDisposable
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly ManualResetEvent _shutdownEvent;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            _shutdownEvent = shutdownEvent;
            var instanceName = MessageService.GetUniqueInstanceName();
            MessageService = new MessageService(new MessageServiceBuilder(builder.Name)
            {
                InstanceName = instanceName,
                SubscriberBuilder = new MessageSubscriberBuilder(MessageService.GetFullName(builder.Name, instanceName)),
            });
            WorkSubscriber = MessageService.CreateSubscriber(builder.WorkSubscriberBuilder!);
        }

        public MessageService MessageService { get; }
        /// <summary>Receives the replies to this service's own requests.</summary>
        public MessageSubscriber InstanceSubscriber => MessageService.Subscriber;
        public MessageSubscriber WorkSubscriber { get; }
        public ITraceLogger TraceLogger => MessageService.TraceLogger;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void RegisterWorkSubscriberCallback(Type broadcastType, Action<GenericMessage> callback)
        {
            WorkSubscriber.RegisterBinding(MessageService.BroadcastPrefix, broadcastType.Name);
            WorkSubscriber.RegisterCallback(broadcastType, callback);
        }

        /// <summary>Applies the configuration, then starts handling work; a configuration error stops the service.</summary>
        protected void Initialize()
        {
            InstanceSubscriber.StartHandlingMessages();
            var sections = _builder.NoConfigurationRequest
                ? new List<SectionKeyValues>()
                : ConfigurationManagerService.ReadSections(_builder.ConfigurationSections);
            var error = TrySetConfiguration(sections);
            if (error != null)
            {
                TraceLogger.Log(TraceLogger.MakeTracePoint("Error"), "Configuration failed: {0}", error.Info);
                _shutdownEvent.Set();
                return;
            }
            WorkSubscriber.StartHandlingMessages();
        }

        protected virtual Error? TrySetConfiguration(List<SectionKeyValues> sections) => null;

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                MessageService.Dispose();
            }
        }
    }
}
