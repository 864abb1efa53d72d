/*
 * Integration tests drive a running tag subscription service through the Client helper, checking
 * replies, the pushes each client receives, and the JSON answers on the websocket path. Tests in
 * the "Service" collection share one ServiceFixture, and one test stops and restarts the fixture's
 * tag services. Most tests first seed tag values with IngestExisting, then subscribe, then either
 * call GetUpdates or wait for a push that matches a predicate. Keys set the caller: a plain Client
 * acts as owner "alice", "bob-key" is another user, "admin-key" sees everyone's subscriptions, and
 * "noworkspace-key" is refused for workspace-bound calls.
 */
using System;
using System.Linq;
using System.Threading;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TagSubscription.Tests
{
    /// <summary>Each test works in a workspace of its own and reads replies and pushes on its own queue.</summary>
    [Collection("Service")]
    public class ServiceTests
    {
        /// <summary>
        /// Shared by every test in the collection, so a test that stops its tag services must
        /// restart them before it ends.
        /// </summary>
        private readonly ServiceFixture _fixture;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh workspace and never
        /// sees tags or values written by another test.
        /// </summary>
        private readonly string _workspace = Guid.NewGuid().ToString();

        public ServiceTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void HostStartsTheServiceByOptionAndItAnswersOnlyKnownKeys()
        {
            // An unrecognized option makes Main return 1, which the test checks before it sends
            // any requests.
            Assert.Equal(1, ServiceHost.Program.Main(new[] { "-unknown" }));
            using var alice = new Client();
            // A client with no API key sends the same request and must get the Unauthorized error
            // instead of a body.
            using var nobody = new Client(apiKey: null);
            // A factory rather than one shared object, so each Send gets a request of its own.
            var request = () => new TagSubscriptionCommunicatorGetSubscriptionsRequest();

            Assert.Null(alice.Send<TagSubscriptionCommunicatorGetSubscriptionsResponse>(request()).Error);
            Assert.Equal("Unauthorized", nobody.Send<TagSubscriptionCommunicatorGetSubscriptionsResponse>(request()).Error?.Name);
        }

        [Fact]
        public void SubscribeReturnsIdAliasAndNonexistentTags()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"), ("b", "2"));

            // Tag c was never ingested, so of the three requested tags only c comes back as
            // nonexistent.
            var body = client.Subscribe(_workspace, new SubscriptionOptions(), "a", "b", "c").Body!;

            Assert.NotEmpty(body.SubscriptionId);
            Assert.Equal("my alias", body.Alias);
            Assert.Equal(new[] { "c" }, body.NonexistentTags);
        }

        /// <summary>
        /// Every row passes a null workspace. Row one has no key, row two sends an empty tag list
        /// with a valid key, and row three's key is refused even though it sends a tag.
        /// </summary>
        [Theory]
        [InlineData(null, "a", "Unauthorized")]
        [InlineData("alice-key", null, "TagsListCannotBeEmptyOrNull")]
        [InlineData("noworkspace-key", "a", "Unauthorized")]
        public void SubscribeRefusesUnknownCallersEmptyTagListsAndMissingWorkspaces(string? apiKey, string? tag, string error)
        {
            using var client = new Client(apiKey);
            // A null tag becomes an empty array rather than a null array, which is the case
            // expected to give TagsListCannotBeEmptyOrNull.
            var tags = tag == null ? Array.Empty<string>() : new[] { tag };

            Assert.Equal(error, client.Subscribe(workspace: null, new SubscriptionOptions(), tags).Error?.Name);
        }

        [Fact]
        public void SubscribeFailsWhenTheTagServiceDoesNotAnswer()
        {
            using var client = new Client();
            // Stopping the fixture's tag services leaves the subscribe's tag lookup unanswered,
            // which is the failure this test expects.
            _fixture.TagServices.Dispose();
            try
            {
                Assert.Equal("TagInfoServiceFailedToRespond", client.Subscribe(_workspace, new SubscriptionOptions(), "a").Error?.Name);
            }
            finally
            {
                // This sits in finally so the tag services come back even if the assertion fails;
                // otherwise later tests in the collection would hit the same failure.
                _fixture.StartTagServices();
            }
        }

        [Fact]
        public void GetSubscriptionsListsOwnIdsAndAllIdsToAManager()
        {
            using var alice = new Client();
            using var bob = new Client("bob-key");
            using var admin = new Client("admin-key");
            var alices = alice.SubscribeId(_workspace, UpdateMode.Poll, "a");
            var bobs = bob.SubscribeId(_workspace, UpdateMode.Poll, "a");
            var request = () => new TagSubscriptionCommunicatorGetSubscriptionsRequest();

            var listed = alice.Send<TagSubscriptionCommunicatorGetSubscriptionsResponse>(request()).Body!.SubscriptionIds;
            // The admin key lists every subscription, alice's and bob's alike, while alice's own
            // list leaves out bob's.
            var managed = admin.Send<TagSubscriptionCommunicatorGetSubscriptionsResponse>(request()).Body!.SubscriptionIds;

            Assert.Contains(alices, listed);
            Assert.DoesNotContain(bobs, listed);
            Assert.Contains(alices, managed);
            Assert.Contains(bobs, managed);
        }

        [Fact]
        public void GetSubscriptionShowsDetailsToOwnerAndManagerOnly()
        {
            using var alice = new Client();
            using var bob = new Client("bob-key");
            using var admin = new Client("admin-key");
            // Each non-default option is read back through GetSubscription to confirm that the
            // options were stored as sent.
            var options = new SubscriptionOptions { UpdateMode = UpdateMode.BatchInterval, BatchIntervalSeconds = 600, UpdatesOnly = true };
            var id = alice.Subscribe(_workspace, options, "a", "b").Body!.SubscriptionId;

            var body = alice.GetSubscription(id).Body!;

            Assert.True(body.ValidSubscription);
            Assert.Equal(("my alias", _workspace, "alice"), (body.Alias, body.Workspace, body.Owner));
            // The returned tag order is not relied on, so the tags are sorted before they are
            // compared.
            Assert.Equal(new[] { "a", "b" }, body.Tags.OrderBy(t => t));
            Assert.Equal((UpdateMode.BatchInterval, 600, true), (body.Options!.UpdateMode, body.Options.BatchIntervalSeconds, body.Options.UpdatesOnly));
            // An unknown id gives a body with ValidSubscription false, whereas another user's
            // valid id gives the WrongUser error and no body.
            Assert.False(alice.GetSubscription("unknown").Body!.ValidSubscription);
            Assert.Equal("WrongUser", bob.GetSubscription(id).Error?.Name);
            Assert.True(admin.GetSubscription(id).Body!.ValidSubscription);
        }

        [Fact]
        public void UnsubscribeRemovesOwnSubscriptionsAndReturnsOthersAsInvalid()
        {
            using var alice = new Client();
            using var bob = new Client("bob-key");
            var id = alice.SubscribeId(_workspace, UpdateMode.Poll, "a");
            var unsubscribe = (Client client, string[] ids) => client.Send<TagSubscriptionCommunicatorUnsubscribeResponse>(
                new TagSubscriptionCommunicatorUnsubscribeRequest { SubscriptionIds = ids.ToList() }).Body!.InvalidSubscriptionIds;

            // Bob cannot remove alice's subscription, so both ids come back invalid, in the order
            // they were sent, and alice's subscription survives.
            Assert.Equal(new[] { id, "unknown" }, unsubscribe(bob, new[] { id, "unknown" }));
            // The owner removes it, so no ids come back invalid, and the next lookup shows the
            // subscription is gone.
            Assert.Empty(unsubscribe(alice, new[] { id }));
            Assert.False(alice.GetSubscription(id).Body!.ValidSubscription);
        }

        [Fact]
        public void GetUpdatesReturnsTheLatestValueOfEachTag()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"), ("b", "2"));
            var id = client.SubscribeId(_workspace, UpdateMode.Poll, "a", "b", "c");

            // The value with the later timestamp (At(2)) is ingested first and the older one
            // second, so the result must go by timestamp and not by arrival order.
            client.Ingest(_workspace, Client.At(2), ("a", "new"));
            client.Ingest(_workspace, Client.At(1), ("a", "older"));

            // Ingestion reaches the subscription asynchronously, so the poll is repeated until a
            // shows "new", and b keeps its seeded value "2".
            var update = Client.Eventually(() => client.GetUpdates(id), u => Value(u, "a") == "new");
            Assert.Equal(("new", "2"), (Value(update, "a"), Value(update, "b")));
            Assert.Equal(new[] { "c" }, update.NonexistentTags);
            Assert.Equal(id, update.SubscriptionId);
        }

        [Fact]
        public void GetUpdatesWithUpdatesOnlyLeavesOutTagsWithNoNewValue()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"), ("b", "2"));
            var id = client.Subscribe(_workspace, new SubscriptionOptions { UpdatesOnly = true }, "a", "b").Body!.SubscriptionId;

            // With UpdatesOnly, the first poll returns both seeded values and the second returns
            // none. After b gets a new value, only b comes back.
            Assert.Equal(2, client.GetUpdates(id).Updates.Count);
            Assert.Empty(client.GetUpdates(id).Updates);
            client.Ingest(_workspace, Client.At(1), ("b", "3"));
            var update = Client.Eventually(() => client.GetUpdates(id), u => u.Updates.Any());
            Assert.Equal("b", update.Updates.Single().Tag.Path);
        }

        [Fact]
        public void HeartbeatKeepsSubscriptionsAndMovesPushesToTheNewReplyTo()
        {
            using var first = new Client();
            using var second = new Client();
            first.IngestExisting(_workspace, ("a", "1"));
            var id = first.SubscribeId(_workspace, UpdateMode.Auto, "a");

            // The heartbeat is sent from the second client: the real id is kept and its pushes go
            // to the second client, while the unknown id is reported invalid.
            var invalid = second.Send<TagSubscriptionCommunicatorSubscriptionHeartbeatResponse>(
                new TagSubscriptionCommunicatorSubscriptionHeartbeatRequest { SubscriptionIds = { id, "unknown" } }).Body!.InvalidSubscriptionIds;
            second.Ingest(_workspace, Client.At(1), ("a", "2"));

            Assert.Equal(new[] { "unknown" }, invalid);
            Assert.NotNull(second.Push(u => Value(u, "a") == "2"));
            // The short two-second wait shows that the first client no longer receives pushes for
            // this subscription.
            Assert.Null(first.Push(u => Value(u, "a") == "2", seconds: 2));
        }

        [Fact]
        public void WebsocketActionsAreAnsweredInJson()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"));
            // Each action gets the correlationId "c-" plus its action name, so the test can check
            // that the reply echoes the header of the request it answers.
            string Send(string action, string body) => client.Websocket(
                $"{{ \"messageHeader\": {{ \"action\": \"{action}\", \"version\": \"1\", \"correlationId\": \"c-{action}\" }}, \"messageBody\": {body} }}");

            // Tag z does not exist, so it comes back in nonexistentTags, while a is polled below.
            var subscribed = JObject.Parse(Send("subscribe", $"{{ \"alias\": \"ws\", \"tags\": [\"a\", \"z\"], \"workspace\": \"{_workspace}\", \"options\": {{ \"updateMode\": \"Poll\" }} }}"));
            var id = (string)subscribed["messageBody"]!["subscriptionId"]!;
            var ids = $"{{ \"subscriptionIds\": [\"{id}\"] }}";
            var queried = JObject.Parse(Send("query-values", ids));
            var heartbeat = JObject.Parse(Send("heartbeat", ids));
            var unsubscribed = JObject.Parse(Send("unsubscribe", ids));

            Assert.Equal((true, "c-subscribe", "z"), ((bool)subscribed["success"]!, (string)subscribed["messageHeader"]!["correlationId"]!, (string)subscribed["messageBody"]!["nonexistentTags"]![0]!));
            // The path goes to the first update of the first tag in the first subscription's
            // results, which holds the seeded value "1".
            Assert.Equal("1", (string)queried["messageBody"]!["updates"]![0]!["updates"]![0]!["updates"]![0]!["value"]!["value"]!);
            Assert.Equal("Heartbeat", (string)heartbeat["message"]!);
            Assert.Empty(heartbeat["messageBody"]!["invalidSubscriptionIds"]!);
            Assert.Equal("Unsubscribed", (string)unsubscribed["message"]!);
            // The websocket unsubscribe takes effect for the request API as well: the same id now
            // reads as invalid.
            Assert.False(client.GetSubscription(id).Body!.ValidSubscription);
        }

        /// <summary>
        /// Each row fails at a different stage. Row three differs from the last row only by the
        /// missing options object, so that gap alone gives the format error; the last row is well
        /// formed and reaches the authorization check.
        /// </summary>
        [Theory]
        [InlineData("not json", "Generic request parse failed")]
        [InlineData("{ \"messageBody\": {} }", "Generic request parse failed")]
        [InlineData("{ \"messageHeader\": { \"action\": \"subscribe\" }, \"messageBody\": { \"tags\": [\"a\"] } }", "WebsocketSubscribeRequest incorrectly formatted")]
        [InlineData("{ \"messageHeader\": { \"action\": \"heartbeat\" }, \"messageBody\": { \"subscriptionIds\": [] } }", "WebsocketSubscriptionHeartbeatRequest incorrectly formatted")]
        [InlineData("{ \"messageHeader\": { \"action\": \"query-values\" }, \"messageBody\": { \"subscriptionIds\": 5 } }", "Deserialize WebsocketQueryValuesRequest failed")]
        [InlineData("{ \"messageHeader\": { \"action\": \"subscribe\" }, \"messageBody\": { \"tags\": [\"a\"], \"options\": {} } }", "Unauthorized")]
        public void WebsocketBadRequestsGetTheErrorJson(string json, string message)
        {
            // This key is refused, so the well-formed subscribe row ends in Unauthorized instead
            // of succeeding.
            using var client = new Client("noworkspace-key");

            var reply = JObject.Parse(client.Websocket(json));

            Assert.False((bool)reply["success"]!);
            Assert.Equal(message, (string)reply["message"]!);
        }

        [Fact]
        public void WebsocketUnknownActionGetsAnEmptyReply()
        {
            using var client = new Client();

            // An action the service does not know gets an empty string rather than an error
            // object.
            Assert.Equal(string.Empty, client.Websocket("{ \"messageHeader\": { \"action\": \"dance\" } }"));
        }

        [Fact]
        public void IngestedValuesArePushedToAutoSubscriptionsOnly()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"));
            var auto = client.SubscribeId(_workspace, UpdateMode.Auto, "a");
            var poll = client.SubscribeId(_workspace, UpdateMode.Poll, "a");

            client.Ingest(_workspace, Client.At(1), ("a", "2"));

            // Only the Auto subscription is pushed the new value; the Poll subscription on the
            // same tag gets nothing within two seconds.
            Assert.NotNull(client.Push(u => u.SubscriptionId == auto && Value(u, "a") == "2"));
            Assert.Null(client.Push(u => u.SubscriptionId == poll, seconds: 2));

            // A tag first seen in the ingestion, with no announcement before it, is pushed as created.
            var created = client.SubscribeId(_workspace, UpdateMode.Auto, "c");
            // Tag c had no value or announcement before this ingestion, so the push reports it in
            // CreatedTags.
            client.Ingest(_workspace, Client.At(1), ("c", "3"));
            Assert.Equal("c", client.Push(u => u.SubscriptionId == created)?.CreatedTags.Single());
        }

        [Fact]
        public void DeletedTagsArePushedAsDeletedAndNonexistent()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"), ("b", "2"));
            var id = client.SubscribeId(_workspace, UpdateMode.Auto, "a", "b");

            // Deleting a leaves b untouched. The push lists a both as deleted and as nonexistent,
            // and b stays in the updates.
            client.Broadcast(new TagInfoDeletedTagsBroadcast { Workspace = _workspace, Tags = { "a" } });

            var push = client.Push(u => u.DeletedTags.Any());
            Assert.Equal((id, "a", "a"), (push?.SubscriptionId, push?.DeletedTags.Single(), push?.NonexistentTags.Single()));
            Assert.Equal("b", push!.Updates.Single().Tag.Path);
        }

        [Fact]
        public void MetadataUpdateMakesANonexistentTagCreated()
        {
            using var client = new Client();
            var id = client.SubscribeId(_workspace, UpdateMode.Poll, "c");

            // A metadata update for the unknown tag c is enough to move it from nonexistent to
            // created, with no value ingested.
            client.Broadcast(new TagInfoTagMetadataUpdatedBroadcast { UpdatedTag = new Tag { Path = "c", Workspace = _workspace, Type = DataType.Int } });

            var update = Client.Eventually(() => client.GetUpdates(id), u => u.CreatedTags.Any());
            Assert.Equal(new[] { "c" }, update.CreatedTags);
            Assert.Empty(update.NonexistentTags);
            // The created tag is reported once; the next poll's CreatedTags is empty.
            Assert.Empty(client.GetUpdates(id).CreatedTags);
        }

        [Fact]
        public void AggregatesResetPushesTheNewValuesAndAggregates()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"));
            var id = client.SubscribeId(_workspace, UpdateMode.Auto, "a");
            var reset = new TimestampedValueWithAggregate
            {
                Timestamp = Client.At(1),
                Value = new TypedValue { Type = DataType.String, Value = "reset" },
                Aggregates = new AggregateValue { Count = 1 },
            };

            // The reset broadcast carries both a new value and its aggregate, and both must reach
            // the Auto subscriber.
            client.Broadcast(new TagCvAggregatesResetBroadcast { Updates = { new UpdateWithAggregates { Path = "a", Workspace = _workspace, Updates = { reset } } } });

            var push = client.Push(u => Value(u, "a") == "reset");
            // Count 1 set on the reset value must arrive unchanged on the single update of tag a.
            Assert.Equal((id, 1L), (push?.SubscriptionId, push?.Updates.Single().Updates.Single().Aggregates?.Count));
        }

        [Fact]
        public void BatchIntervalSubscriptionsArePushedEveryInterval()
        {
            using var client = new Client();
            client.IngestExisting(_workspace, ("a", "1"));
            // With a one-second interval, two pushes in a row show the batch repeats instead of
            // firing once.
            var id = client.Subscribe(_workspace, new SubscriptionOptions { UpdateMode = UpdateMode.BatchInterval, BatchIntervalSeconds = 1 }, "a").Body!.SubscriptionId;

            var first = client.Push(u => u.SubscriptionId == id);
            var second = client.Push(u => u.SubscriptionId == id);

            // The first push carries the seeded value even though nothing new was ingested after
            // subscribing.
            Assert.Equal("1", Value(first!, "a"));
            Assert.NotNull(second);
        }

        [Fact]
        public void SubscriptionWithoutHeartbeatExpiresAndOneWithHeartbeatStays()
        {
            using var client = new Client();
            var kept = client.SubscribeId(_workspace, UpdateMode.Poll, "a");
            var dropped = client.SubscribeId(_workspace, UpdateMode.Poll, "a");
            var isValid = (string id) => client.GetSubscription(id).Body!.ValidSubscription;

            // The timeout is 12 s and expiry is checked every 10 s, so dropped expires before kept.
            Thread.Sleep(TimeSpan.FromSeconds(10));
            // The heartbeat at 10 s restarts kept's 12 s timeout; for example, if expiry is
            // checked at 10 s and 20 s, dropped (due at 12 s) goes at 20 s, while kept is now due
            // at 22 s and survives.
            client.Send<TagSubscriptionCommunicatorSubscriptionHeartbeatResponse>(
                new TagSubscriptionCommunicatorSubscriptionHeartbeatRequest { SubscriptionIds = { kept } });

            // The wait ends once dropped reads invalid, and the returned value must be false.
            Assert.False(Client.Eventually(() => isValid(dropped), valid => !valid));
            Assert.True(isValid(kept));
        }

        /// <summary>
        /// Returns the single value of the named tag, or null when the update has no entry for that
        /// path; Single throws if that tag carries more than one value.
        /// </summary>
        private static string? Value(SubscriptionUpdate update, string path)
        {
            return update.Updates.FirstOrDefault(u => u.Tag.Path == path)?.Updates.Single().Value.Value;
        }
    }
}
