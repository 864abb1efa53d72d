using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Timers;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.TagSubscription
{
    /// <summary>
    /// Service class for the Tag Subscription microservice.
    /// This service is used to control subscriptions to tags of tag updates.
    /// Clients can subscribe using any of these four options, though only one per subscription. 
    /// 1.  Tag update frequency - When they should be informed of the latest values of a tag (As it Happens)
    /// 2.  Interval update frequency - Periodic notifications at a client-defined heartbeat
    /// 3.  Latency tolerance - Acceptable delay between when a new value is ingested and when a client is notified (Age out)
    /// 4.  Batch size - Up to N tag value updates in the past (Sample, this could instead be described as a time duration of updates)
    /// Each of these options requires an alias as well.  Only one option can be specified per subscription.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-ts")]
    public class TagSubscriptionService : ManagedServiceBase
    {
        /// <summary>
        /// Also the configuration section name and the work subscriber name.
        /// </summary>
        private const string Name = "TagSubscription";
        private const string DisableSubscriptionTimeoutName = "DisableSubscriptionTimeout";
        private const string SubscriptionTimeoutSecondsName = "SubscriptionTimeoutSeconds";
        private static readonly TimeSpan DefaultSubscriptionTimeout = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan HeartbeatThreadBaseInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan BatchTimerBaseInterval = TimeSpan.FromSeconds(1);

        private readonly System.Timers.Timer _heartbeatProcessingTimer;
        private readonly System.Timers.Timer _batchIntervalTimer;
        private AmqpCommunicator _communicator;
        private TagSubscriptionStore _store;
        private bool _disposed = false;

        /// <summary>
        /// Returns builder for ManagedServiceBase class. API key auth enabled.
        /// </summary>
        /// <returns>ManagedServiceBuilder object</returns>
        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string>() { Name },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler =
                        traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                }
            };
        }

        /// <summary>
        /// TagSubscriptionService constructor
        /// </summary>
        /// <param name="shutdownEvent">Manual reset event to shutdown the service</param>
        [ImportingConstructor]
        public TagSubscriptionService([Import] ManualResetEvent shutdownEvent) : base(GetServiceBuilder(), shutdownEvent)
        {
            // Created here, but its Elapsed handler is attached and the timer started only in
            // TrySetConfiguration, and only when timeouts are not disabled.
            _heartbeatProcessingTimer = new System.Timers.Timer() { AutoReset = true, Interval = HeartbeatThreadBaseInterval.TotalMilliseconds };
            _batchIntervalTimer = new System.Timers.Timer() { AutoReset = true, Interval = BatchTimerBaseInterval.TotalMilliseconds };
            // The batch timer runs before the store exists; ticks before configuration do nothing.
            _batchIntervalTimer.Elapsed += (s, e) => BatchIntervalTimer();

            _batchIntervalTimer.Start();

            // Broadcast handlers pass straight to _store, which is created only once configuration
            // has been received.
            RegisterWorkSubscriberCallback(typeof(TagNewTagsIngestedBroadcast), HandleTagsIngested);
            RegisterWorkSubscriberCallback(typeof(TagInfoDeletedTagsBroadcast), HandleDeletedTags);
            RegisterWorkSubscriberCallback(typeof(TagCvAggregatesResetBroadcast), HandleAggregatesReset);
            RegisterWorkSubscriberCallback(typeof(TagInfoTagMetadataUpdatedBroadcast), HandleTagInfoMetadataUpdatedBroadcast);

            Initialize();
        }

        /// <summary>
        /// Receives configuration sections to be used
        /// </summary>
        /// <param name="sections">List of configuration sections</param>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            // Falls back to one minute, with the timeout enabled, when no section or key exists: a
            // missing section reads as an empty one.
            TimeSpan subscriptionTimeout = DefaultSubscriptionTimeout;

            //Get config values
            var configDictionary = ConfigurationManagerService.GetSection(sections, Name) ?? new Dictionary<string, string>();
            if (configDictionary != null)
            {
                // The config value is in seconds; for example, 90 gives a 1.5 minute timeout. The
                // timer itself still ticks every 10 seconds, so expiry can lag by up to one tick.
                subscriptionTimeout = TimeSpan.FromSeconds(ConfigurationManagerService.GetValue(configDictionary,
                    SubscriptionTimeoutSecondsName,
                    DefaultSubscriptionTimeout.TotalSeconds));

                if (!ConfigurationManagerService.GetValue(configDictionary, DisableSubscriptionTimeoutName, false))
                {
                    // The handler is added each time configuration is applied, so a second call
                    // would attach a duplicate handler.
                    _heartbeatProcessingTimer.Elapsed += (s, e) => SubscriptionHeartbeatTimer();
                    _heartbeatProcessingTimer.Start();
                }
            }

            var tagServiceCommunicator =
                new AmqpServiceCommunicator(WorkSubscriber, InstanceSubscriber, MessageService);
            // The store must exist before the communicator, because the communicator starts
            // handling requests in its constructor.
            _store = new TagSubscriptionStore(tagServiceCommunicator, TraceLogger, subscriptionTimeout);
            _communicator = new AmqpCommunicator(_store, TraceLogger);
            return base.TrySetConfiguration(sections);
        }

        /// <summary>
        /// Callback for when Tags: TagInfoMetadataUpdated broadcasts are received.
        /// Handoff the broadcast to the tag store  
        /// </summary>
        /// <param name="message">Generic message containing a TagInfoTagMetadataUpdatedBroadcast</param>
        private void HandleTagInfoMetadataUpdatedBroadcast(GenericMessage message)
        {
            var broadcastMessage = message.ToTagInfoTagMetadataUpdatedBroadcast();
            _store.NotifyTagInfoMetadataUpdated(broadcastMessage);
        }

        /// <summary>
        /// Callback for when TagInfo: DeletedTags broadcasts are received.
        /// Handoff the broadcast to the tag store  
        /// </summary>
        /// <param name="message">Generic message containing a TagInfoDeletedTagsBroadcast</param>
        private void HandleDeletedTags(GenericMessage message)
        {
            var broadcastMessage = message.ToTagInfoDeletedTagsBroadcast();
            _store.NotifyTagsDeleted(broadcastMessage);
        }

        /// <summary>
        /// Callback for when Tags: TagNewTags broadcasts are received.
        /// Handoff the broadcast to the tag store  
        /// </summary>
        /// <param name="message">Generic message containing a TagNewTagsIngestedBroadcast</param>
        private void HandleTagsIngested(GenericMessage message)
        {
            var broadcastMessage = message.ToTagNewTagsIngestedBroadcast();
            _store.NotifyTagsIngested(broadcastMessage);
        }

        /// <summary>
        /// Callback for when TagCurrentValue: AggregatesReset broadcasts are received.
        /// Handoff the broadcast to the tag store  
        /// </summary>
        /// <param name="message">Generic message containing a TagCvAggregatesResetBroadcast</param>
        private void HandleAggregatesReset(GenericMessage message)
        {
            var broadcastMessage = message.ToTagCvAggregatesResetBroadcast();
            _store.NotifyAggregatesReset(broadcastMessage);
        }

        /// <summary>
        /// Callback for heartbeat timer. Steps heartbeat processing.
        /// </summary>
        private void SubscriptionHeartbeatTimer()
        {
            _store.RemoveExpiredSubscriptions();
        }

        /// <summary>
        /// Steps batch intervals for update publishing.
        /// </summary>
        private void BatchIntervalTimer()
        {
            _store?.SendBatchUpdates();
        }

        /// <summary>
        /// Dispose called from ManagedServiceBase. Handles clean up when service is stopped.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated Dispose calls harmless; the base class is still
            // called on every call.
            if (disposing && !_disposed)
            {
                // The communicator is null if configuration never arrived, hence the null check.
                _communicator?.Dispose();
                _heartbeatProcessingTimer?.Stop();
                _heartbeatProcessingTimer?.Dispose();
                _batchIntervalTimer?.Stop();
                _batchIntervalTimer?.Dispose();
                _disposed = true;
            }

            base.Dispose(disposing);
        }
    }
}
