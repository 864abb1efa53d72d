using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
using Xunit;

namespace TagSubscription.Tests
{
    /// <summary>The tag services stand-in and the service, started as the host starts them.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        public ServiceFixture()
        {
            // Each fixture gets its own folder, and CONFIG_FOLDER points at it before the services
            // start, so values left over from another run are never picked up.
            var config = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(config, "TagSubscription.json"), "{ \"SubscriptionTimeoutSeconds\": 12 }");
            Environment.SetEnvironmentVariable("CONFIG_FOLDER", config);
            Environment.SetEnvironmentVariable("BUS_REQUEST_TIMEOUT_SECONDS", "3");
            StartTagServices();
            Service = ServiceHost.Program.Start("-ts", new ManualResetEvent(false))!;
            // Clients wait longer than the service, so that they see its reply when a service it asks is silent.
            Environment.SetEnvironmentVariable("BUS_REQUEST_TIMEOUT_SECONDS", "10");
        }

        public ManagedServiceBase TagServices { get; private set; } = null!;
        public ManagedServiceBase Service { get; }

        public void StartTagServices() => TagServices = ServiceHost.Program.Start("-tags", new ManualResetEvent(false))!;

        public void Dispose()
        {
            // The service is disposed before the tag services it queries.
            Service.Dispose();
            TagServices.Dispose();
        }
    }

    /// <summary>
    /// Tests marked [Collection("Service")] share one ServiceFixture, and xUnit does not run them
    /// in parallel with each other.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>A client on the bus with its own reply-to queue, which also collects the pushes sent to it.</summary>
    public sealed class Client : IDisposable
    {
        private readonly MessageService _bus;
        private readonly AmqpServiceCommunicator _communicator;
        /// <summary>
        /// The subscriber's callback adds pushed updates here and Push takes them out. The blocking
        /// collection lets Push wait with a timeout instead of spinning.
        /// </summary>
        private readonly BlockingCollection<SubscriptionUpdate> _pushes = new BlockingCollection<SubscriptionUpdate>();
        /// <summary>
        /// With null, Send leaves the request header's ApiKey null.
        /// </summary>
        private readonly string? _apiKey;

        public Client(string? apiKey = "alice-key")
        {
            _apiKey = apiKey;
            // The subscriber name includes a unique instance name, so each Client listens on its
            // own queue and never sees another client's replies or pushes.
            _bus = new MessageService(new MessageServiceBuilder("TestClient")
            {
                SubscriberBuilder = new MessageSubscriberBuilder(MessageService.GetFullName("TestClient", MessageService.GetUniqueInstanceName())),
            });
            // One pushed message can carry several SubscriptionUpdate entries. Each is queued on
            // its own, so Push matches them one subscription at a time. The callback is registered
            // before handling starts.
            _bus.Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorPushedUpdateRoutedMessage),
                message => message.To<TagSubscriptionCommunicatorPushedUpdateRoutedMessage>().Updates.ForEach(_pushes.Add));
            _bus.Subscriber.StartHandlingMessages();
            _communicator = new AmqpServiceCommunicator(_bus.Subscriber, _bus.Subscriber, _bus);
        }

        /// <summary>
        /// Gives a fixed UTC base plus the given minutes, so At(3) is two minutes after At(1).
        /// Tests use it to order timestamps deterministically.
        /// </summary>
        public static DateTime At(int minute) => new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(minute);

        /// <summary>
        /// Calls get once, then every 200 ms until done accepts the value or 30 s have passed. It
        /// returns the last value even if done never accepted it, so the caller must assert on the
        /// result.
        /// </summary>
        public static T Eventually<T>(Func<T> get, Func<T, bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            var value = get();
            while (!done(value) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
                value = get();
            }
            return value;
        }

        public T Send<T>(RequestMessage request) where T : Message
        {
            // Overwrites any ApiKey already on the request with this client's key, which may be
            // null.
            request.Header.ApiKey = _apiKey;
            var reply = _communicator.PublishRequest(request);
            // Fails the test if the communicator returns null rather than a reply.
            Assert.NotNull(reply);
            return reply!.To<T>();
        }

        public TagSubscriptionCommunicatorSubscribeResponse Subscribe(string? workspace, SubscriptionOptions options, params string[] tags)
        {
            // The alias is always "my alias", and a null workspace is passed through unchanged.
            return Send<TagSubscriptionCommunicatorSubscribeResponse>(new TagSubscriptionCommunicatorSubscribeRequest
            {
                Alias = "my alias", Tags = tags.ToList(), Workspace = workspace, Options = options,
            });
        }

        public string SubscribeId(string workspace, UpdateMode mode, params string[] tags)
        {
            // Only UpdateMode is set, so BatchIntervalSeconds stays 0 and UpdatesOnly stays false.
            return Subscribe(workspace, new SubscriptionOptions { UpdateMode = mode }, tags).Body!.SubscriptionId;
        }

        public TagSubscriptionCommunicatorGetSubscriptionResponse GetSubscription(string id)
        {
            return Send<TagSubscriptionCommunicatorGetSubscriptionResponse>(new TagSubscriptionCommunicatorGetSubscriptionRequest { SubscriptionId = id });
        }

        public SubscriptionUpdate GetUpdates(string id)
        {
            // Single throws unless the body holds exactly one SubscriptionUpdate for the one id
            // sent.
            return Send<TagSubscriptionCommunicatorGetUpdatesResponse>(new TagSubscriptionCommunicatorGetUpdatesRequest { SubscriptionIds = { id } }).Body!.Updates.Single();
        }

        public string Websocket(string json)
        {
            var request = new TagSubscriptionCommunicatorMessageWrapperRequest { Body = Encoding.UTF8.GetBytes(json) };
            // The JSON goes out as UTF-8 bytes, and the reply bytes are decoded the same way.
            return Encoding.UTF8.GetString(Send<TagSubscriptionCommunicatorMessageWrapperResponse>(request).Body!);
        }

        public void Broadcast(BroadcastMessage broadcast) => _bus.Publish(broadcast);

        /// <summary>Broadcasts new values of tags of type String, as the ingestion service would.</summary>
        public void Ingest(string workspace, DateTime timestamp, params (string Path, string Value)[] values)
        {
            Broadcast(new TagNewTagsIngestedBroadcast
            {
                Updates = values.Select(v => new UpdateWithAggregatesAndMetadata
                {
                    Tag = new Tag { Path = v.Path, Workspace = workspace, Type = DataType.String },
                    Updates = { new TimestampedValueWithAggregate { Timestamp = timestamp, Value = new TypedValue { Type = DataType.String, Value = v.Value } } },
                }).ToList(),
            });
        }

        /// <summary>Ingests the values and waits until the tag service knows their tags.</summary>
        public void IngestExisting(string workspace, params (string Path, string Value)[] values)
        {
            Ingest(workspace, At(0), values);
            var query = () => Send<TagInfoQueryTagsResponse>(new TagInfoQueryTagsRequest(values.Select(v => v.Path).ToList(), null!, null!, 0, 0, true, new() { workspace }));
            // The paths must be distinct. Two values for one path make one tag, so a count of 1
            // never equals 2 and the assertion fails after Eventually's 30 s.
            Assert.Equal(values.Length, Eventually(query, r => r.Tags.Count == values.Length).Tags.Count);
        }

        /// <summary>The first push to this client that matches, within the wait.</summary>
        public SubscriptionUpdate? Push(Func<SubscriptionUpdate, bool> match, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline && _pushes.TryTake(out var update, deadline - DateTime.UtcNow))
            {
                if (match(update))
                {
                    return update;
                }
            }
            return null;
        }

        /// <summary>
        /// Disposing the bus stops this client's subscriber, after which no further pushes are
        /// collected.
        /// </summary>
        public void Dispose() => _bus.Dispose();
    }
}
