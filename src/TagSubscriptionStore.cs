/*
 * Keeps an in-memory registry of tag subscriptions and serves them to clients by pull requests,
 * timed batch pushes and immediate pushes. Broadcasts about tag metadata, deletion, ingestion and
 * aggregate resets change per-subscription state and the shared per-tag value records. Request
 * methods read and clear that state. Three dictionaries form the shared state: subscriptions by
 * id, the subscription ids for each tag, and one value record for each subscribed tag. They are
 * always locked in that order, and each record is locked last. Websocket messages are JSON texts
 * that are routed by their header action to the same subscribe, unsubscribe, heartbeat and
 * get-updates logic used by the bus requests.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagCurrentValueMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.TagIngestion;
using NationalInstruments.Skyline.TagSubscription.WebsocketMessages;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.TagSubscription
{
    /// <summary>
    /// Every public entry point takes its own locks, so callers may use one instance from several
    /// threads. Callers must not hold these dictionaries themselves.
    /// </summary>
    public sealed class TagSubscriptionStore
    {
        /// <summary>
        /// Used only to format the value timestamp in the tag ingestion trace line.
        /// </summary>
        private const string DateTimeFormat = "MMM ddd d HH:mm yyyy";
        /// <summary>
        /// A subscription whose last heartbeat is at least this old is removed by
        /// RemoveExpiredSubscriptions.
        /// </summary>
        private readonly TimeSpan _subscriptionTimeout;
        private readonly IAmqpServiceCommunicator _communicator;
        private readonly ITraceLogger _logger;
        private readonly TracePoint _traceTagIngestion;
        private readonly TracePoint _traceRequests;
        private readonly TracePoint _traceInfo;
        /// <summary>
        /// Starts true so that SendBatchUpdates does nothing until the first BatchInterval
        /// subscription is registered. ProcessSubscribeCore and UnsubscribeCore flip it as the
        /// count below moves between 0 and 1.
        /// </summary>
        private bool _batchIntervalPaused = true;
        /// <summary>
        /// The number of registered subscriptions in BatchInterval mode. It is only changed while
        /// the _subscriptions lock is held.
        /// </summary>
        private int _batchIntervalSubscriptionCount = 0;

        //  Note: A request/response that requires access to both subscriptions
        //        and subscribed tags MUST lock subscriptions BEFORE subscribedTags!
        private readonly Dictionary<string, Subscription> _subscriptions;
        /// <summary>
        /// For each subscribed tag, the set of ids of the subscriptions that contain it. A key
        /// exists only while at least one subscription holds the tag, and it is added and removed
        /// together with the matching _tagRecords key.
        /// </summary>
        private readonly Dictionary<TagInWorkspace, HashSet<string>> _subscribedTags;
        /// <summary>
        /// One record per subscribed tag, shared by every subscription that holds the tag. It holds
        /// the latest known value, type, timestamp and aggregates, plus an Active flag. Each record
        /// is also locked on its own, after _tagRecords, when its fields are read or written.
        /// </summary>
        private readonly Dictionary<TagInWorkspace, TagRecord> _tagRecords;

        #region Constructors

        /// <exception cref="ArgumentNullException"><paramref name="communicator" /> is <see langword="null" />.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="logger" /> is <see langword="null" />.</exception>
        public TagSubscriptionStore(IAmqpServiceCommunicator communicator, ITraceLogger logger, TimeSpan subscriptionTimeout)
        {
            // Both dependencies are checked before any trace point is made, so a null logger fails
            // with its own argument name.
            _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _subscriptionTimeout = subscriptionTimeout;
            // Three trace categories: per-value ingestion lines, incoming request lines, and
            // general info such as timeouts and timings.
            _traceTagIngestion = logger.MakeTracePoint("TagIngestion");
            _traceRequests = logger.MakeTracePoint("Requests");
            _traceInfo = logger.MakeTracePoint("Info");
            _subscriptions = new Dictionary<string, Subscription>();
            _subscribedTags = new Dictionary<TagInWorkspace, HashSet<string>>();
            _tagRecords = new Dictionary<TagInWorkspace, TagRecord>();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Handles a metadata change for one tag. It stores the new tag metadata in every
        /// subscription holding the tag, so later pulls and pushes report it. If a subscription
        /// listed the tag as nonexistent, the tag moves to that subscription's created list.
        /// Nothing is pushed from here.
        /// </summary>
        public void NotifyTagInfoMetadataUpdated(TagInfoTagMetadataUpdatedBroadcast broadcast)
        {
            var tag = broadcast.UpdatedTag;
            var tagPath = new TagInWorkspace(tag.Path, tag.Workspace);
            lock (_subscriptions)
            {
                lock (_subscribedTags)
                {
                    // A tag that no subscription holds is ignored; the record lookup below then
                    // also finds nothing, because the two dictionaries share keys.
                    if (_subscribedTags.TryGetValue(tagPath, out var subscriptionIds))
                    {
                        foreach (var id in subscriptionIds)
                        {
                            var subscription = _subscriptions[id];
                            subscription.TagsDictionary[tag.Path] = tag;

                            // Remove returns true only if the tag was listed as nonexistent, so a
                            // tag that already existed is not reported as created again.
                            if (subscription.NonexistentTags.Remove(tag.Path))
                            {
                                subscription.CreatedTags.Add(tag.Path);
                            }
                        }
                    }

                    // Marking the record active means a later ingested value counts as an update
                    // rather than a creation in HandleReceivedValueUpdates.
                    lock (_tagRecords)
                    {
                        if (_tagRecords.TryGetValue(tagPath, out var tagRecord))
                        {
                            lock (tagRecord)
                            {
                                tagRecord.Active = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles a deletion of several tags in one workspace. Every subscription holding a
        /// deleted tag gets it in its nonexistent and deleted lists, and the shared record is
        /// cleared and made inactive. The tag stays registered, so if it reappears the next
        /// ingested value marks it as created. Auto subscriptions are pushed once, after all locks
        /// are released.
        /// </summary>
        public void NotifyTagsDeleted(TagInfoDeletedTagsBroadcast broadcast)
        {
            // Keys are the Auto subscriptions to push. The value set stays null here because a
            // deletion adds no new values, and PushImmediateUpdates treats null as empty.
            Dictionary<Subscription, HashSet<string>> immediateUpdates = new Dictionary<Subscription, HashSet<string>>();
            lock (_subscriptions)
            {
                lock (_subscribedTags)
                {
                    lock (_tagRecords)
                    {
                        foreach (var tagName in broadcast.Tags)
                        {
                            var tag = new TagInWorkspace(tagName, broadcast.Workspace);

                            // Deleted tags that no subscription holds need no bookkeeping and are
                            // skipped.
                            if (_subscribedTags.TryGetValue(tag, out var subscriptionIds))
                            {
                                foreach (var id in subscriptionIds)
                                {
                                    var subscription = _subscriptions[id];
                                    subscription.NonexistentTags.Add(tagName);
                                    subscription.DeletedTags.Add(tagName);
                                    // Assigning through the indexer means a subscription that
                                    // holds several deleted tags is pushed only once.
                                    if (subscription.Options.UpdateMode == UpdateMode.Auto) immediateUpdates[subscription] = null;
                                }
                            }

                            // Clearing the timestamp makes the next ingested value for this tag
                            // count as newer, whatever its time. Inactive makes that value count
                            // as a creation.
                            if (_tagRecords.TryGetValue(tag, out var tagRecord))
                            {
                                lock (tagRecord)
                                {
                                    tagRecord.Active = false;
                                    tagRecord.MostRecentlyUpdatedAt = null;
                                    tagRecord.MostRecentValue = null;
                                    tagRecord.MostRecentAggregateValue = null;
                                }
                            }
                        }
                    }
                }
            }

            // Called outside the locks; PushImmediateUpdates takes them again and skips
            // subscriptions removed in between.
            PushImmediateUpdates(immediateUpdates);
        }

        /// <summary>
        /// Converts each ingested tag into the same update shape that aggregate resets use, keeping
        /// path, workspace and the list of timestamped values, then runs the shared update logic.
        /// </summary>
        public void NotifyTagsIngested(TagNewTagsIngestedBroadcast broadcast)
        {
            var updates = broadcast.Updates
                .Select(updateWithMetadata => new UpdateWithAggregates
                {
                    Path = updateWithMetadata.Tag.Path,
                    Workspace = updateWithMetadata.Tag.Workspace,
                    Updates = updateWithMetadata.Updates,
                }).ToList();
            HandleReceivedValueUpdates(updates);
        }

        /// <summary>
        /// Aggregate resets already arrive as path, workspace and value lists, so they go straight
        /// to the shared update logic.
        /// </summary>
        public void NotifyAggregatesReset(TagCvAggregatesResetBroadcast broadcast)
        {
            // Send the values to whichever subscribers are interested
            HandleReceivedValueUpdates(broadcast.Updates);
        }

        /// <summary>
        /// Meant to be called periodically. Each subscription whose time since its last heartbeat
        /// meets the timeout is unsubscribed. For example, with a 60 second timeout, a subscription
        /// last seen 60 or more seconds ago is removed, and one seen 59 seconds ago stays.
        /// </summary>
        public void RemoveExpiredSubscriptions()
        {
            lock (_subscriptions)
            {
                var now = DateTime.UtcNow;
                // ToList takes a snapshot because UnsubscribeCore removes entries from
                // _subscriptions while this loop runs.
                foreach (var kvp in _subscriptions.ToList())
                {
                    // A single time is read before the loop so every subscription is judged
                    // against the same moment.
                    if (now - kvp.Value.LastHeartbeatAt >= _subscriptionTimeout)
                    {
                        var id = kvp.Value.SubscriptionId;
                        _logger.Log(_traceInfo, "Subscription timed out, automatically unsubscribing: subscriptionId={0}", id);
                        UnsubscribeCore(id);
                    }
                }
            }
        }

        /// <summary>
        /// Bus subscribe request. The request itself is passed as the routing source so pushes go
        /// to its reply address. nonexistentTags is filled in place with the requested paths the
        /// tag service did not return.
        /// </summary>
        public ResultTuple<string> ProcessSubscribe(TagSubscriptionCommunicatorSubscribeRequest request, List<string> nonexistentTags)
        {
            return ProcessSubscribeCore(request.AuthResult, request.Header.ApiKey, request, request.Alias, request.Tags, request.Workspace, request.Options, false, nonexistentTags);
        }

        /// <summary>
        /// Returns the description of one subscription. An unknown id is not an error: it yields a
        /// body with ValidSubscription false. A known id held by another user, where the caller
        /// lacks the manage permission for it, yields a WrongUser error instead of the body.
        /// </summary>
        public ResultTuple<TagSubscriptionCommunicatorGetSubscriptionResponseBody> ProcessGetSubscription(TagSubscriptionCommunicatorGetSubscriptionRequest request)
        {
            _logger.Log(_traceRequests, "GetSubscription request received: subscriptionId={0}", request.SubscriptionId);
            var responseMessageBody = new TagSubscriptionCommunicatorGetSubscriptionResponseBody();
            Subscription subscription;
            lock (_subscriptions)
            {
                if (_subscriptions.TryGetValue(request.SubscriptionId, out subscription))
                {
                    responseMessageBody.ValidSubscription = true;
                    responseMessageBody.Alias = subscription.Alias;
                    responseMessageBody.Options = subscription.Options;
                    responseMessageBody.Tags = subscription.Tags.Select(t => t.Path).ToList();
                    responseMessageBody.Workspace = subscription.Workspace;
                    responseMessageBody.Owner = subscription.Owner;
                }
                else
                {
                    // Returning here avoids the permission check, which needs the owner and
                    // workspace filled in above.
                    responseMessageBody.ValidSubscription = false;
                    return new ResultTuple<TagSubscriptionCommunicatorGetSubscriptionResponseBody>(responseMessageBody);
                }
            }

            // The check runs after the lock is released, using values copied into the response
            // body. The permission is evaluated against this subscription id in the subscription's
            // workspace.
            var resourceId = new ResourceId(request.SubscriptionId, responseMessageBody.Workspace);
            if (responseMessageBody.Owner != request.AuthResult.User?.Id &&
                !PolicyEvaluator.IsAllowed(resourceId, "tag-subscription:Manage", request.AuthResult.Policies))
            {
                return new ResultTuple<TagSubscriptionCommunicatorGetSubscriptionResponseBody>(new Error(TagErrorCodes.WrongUser));
            }

            return new ResultTuple<TagSubscriptionCommunicatorGetSubscriptionResponseBody>(responseMessageBody);
        }

        /// <summary>
        /// Lists the ids of every subscription the caller owns or may manage. Only ids are
        /// returned; details come from ProcessGetSubscription.
        /// </summary>
        public TagSubscriptionCommunicatorGetSubscriptionsResponseBody ProcessGetSubscriptions(AuthResult authResult)
        {
            _logger.Log(_traceRequests, "GetSubscriptions request received");
            var responseMessageBody = new TagSubscriptionCommunicatorGetSubscriptionsResponseBody();
            var owner = authResult.User?.Id;

            // One checker is built for the caller's policies and then applied to each subscription
            // id and workspace in turn.
            var manageChecker = new ResourceChecker("tag-subscription:Manage", authResult.Policies);

            lock (_subscriptions)
            {
                // Evaluated under the lock, and ToList makes the result independent of later
                // changes to the dictionary.
                var subscriptionIds = _subscriptions
                    .Where(s => s.Value.Owner == owner || manageChecker.IsAllowed(s.Key, s.Value.Workspace))
                    .Select(s => s.Key)
                    .ToList();

                responseMessageBody.SubscriptionIds = subscriptionIds;
            }

            return responseMessageBody;
        }

        /// <summary>
        /// Removes each listed subscription the caller may access. Unknown ids and ids the caller
        /// may not manage are not told apart: both come back in the returned list.
        /// </summary>
        public List<string> ProcessUnsubscribe(List<string> subscriptionIds, AuthResult authResult)
        {
            // The joined id string is only built when request tracing is on.
            if (_traceRequests.IsEnabled)
            {
                var subscriptionIdsJoined = string.Join(" ", subscriptionIds);
                _logger.Log(_traceRequests, "Unsubscribe request received: subscriptionIds={0}", subscriptionIdsJoined);
            }

            lock (_subscriptions)
            {
                var invalidSubscriptionIds = new List<string>();
                foreach (var id in subscriptionIds)
                {
                    // TryGetSubscription reads _subscriptions without locking, so it must be
                    // called inside this lock, as must UnsubscribeCore.
                    if (TryGetSubscription(id, authResult, out _))
                    {
                        UnsubscribeCore(id);
                    }
                    else
                    {
                        invalidSubscriptionIds.Add(id);
                    }
                }
                return invalidSubscriptionIds;
            }
        }

        /// <summary>
        /// Keeps the listed subscriptions alive for another timeout period and returns the ids that
        /// were unknown or not accessible to the caller.
        /// </summary>
        public List<string> ProcessSubscriptionHeartbeat(string replyTo, List<string> subscriptionIds, AuthResult authResult)
        {
            _logger.Log(_traceRequests, "SubscriptionHeartbeat request received");
            var invalidSubscriptionIds = new List<string>();
            lock (_subscriptions)
            {
                var now = DateTime.UtcNow;
                foreach (var id in subscriptionIds)
                {
                    // Ids that are refused are not refreshed, so those subscriptions still expire
                    // through RemoveExpiredSubscriptions.
                    if (TryGetSubscription(id, authResult, out var existing))
                    {
                        existing.LastHeartbeatAt = now;

                        // Update source in case replyTo has changed (e.g. web browser refreshed)
                        if (existing.Source.ReplyTo != replyTo)
                        {
                            // A new source object, so pushes built after this point go to the new
                            // reply address.
                            existing.Source = new SubscriptionRoutingSource(replyTo);
                        }
                    }
                    else
                    {
                        invalidSubscriptionIds.Add(id);
                    }
                }
            }
            return invalidSubscriptionIds;
        }

        /// <summary>
        /// Pull-mode read. For each accessible subscription it returns the latest value of each
        /// existing tag, plus its nonexistent, created and deleted lists. It then clears the
        /// created, deleted and updated sets, so each change is reported once across pulls and
        /// pushes. Refused ids are appended to the caller's invalidSubscriptionIds list.
        /// </summary>
        public List<SubscriptionUpdate> ProcessGetUpdates(
            List<string> subscriptionIds,
            AuthResult authResult,
            List<string> invalidSubscriptionIds)
        {
            if (_traceRequests.IsEnabled)
            {
                var subscriptionIdsJoined = string.Join(" ", subscriptionIds);
                _logger.Log(_traceRequests, "GetUpdates request received: subscriptionIds={0}", subscriptionIdsJoined);
            }

            var responseUpdates = new List<SubscriptionUpdate>();
            lock (_subscriptions)
            {
                foreach (var id in subscriptionIds)
                {
                    // _subscribedTags is not needed here, so this path takes _subscriptions and
                    // then _tagRecords, which keeps the lock order.
                    if (TryGetSubscription(id, authResult, out var subscription))
                    {
                        lock (_tagRecords)
                        {
                            var update = new SubscriptionUpdate
                            {
                                SubscriptionId = id,
                                Alias = subscription.Alias,
                                Updates = new List<UpdateWithAggregatesAndMetadata>(),
                                Workspace = subscription.Workspace,
                            };

                            foreach (var tag in subscription.Tags)
                            {
                                // A tag is reported only if it is not marked nonexistent, its
                                // shared record exists, and the subscription holds metadata for
                                // it. A tag missing any of these is left out of Updates, but
                                // nonexistent tags still appear in the NonexistentTags list.
                                if (!subscription.NonexistentTags.Contains(tag.Path) &&
                                    _tagRecords.TryGetValue(tag, out var tagRecord) &&
                                    subscription.TagsDictionary.TryGetValue(tag.Path, out var tagData))
                                {
                                    lock (tagRecord)
                                    {
                                        // With UpdatesOnly, a tag whose value has not changed
                                        // since the last report is skipped. Right after
                                        // subscribing, every existing tag is in UpdatedTags, so
                                        // the first read includes them all.
                                        if (subscription.Options.UpdatesOnly && !subscription.UpdatedTags.Contains(tag.Path)) continue;

                                        var valueUpdate = new UpdateWithAggregatesAndMetadata
                                        {
                                            Tag = tagData,
                                            Updates = new List<TimestampedValueWithAggregate>
                                            {
                                                new TimestampedValueWithAggregate
                                                {
                                                    // A tag with no value yet reports the default
                                                    // DateTime together with a null value.
                                                    Timestamp = tagRecord.MostRecentlyUpdatedAt.GetValueOrDefault(),
                                                    Value = new TypedValue
                                                    {
                                                        Type = tagRecord.MostRecentValueDataType,
                                                        Value = tagRecord.MostRecentValue,
                                                    },
                                                    Aggregates = tagRecord.MostRecentAggregateValue,
                                                }
                                            },
                                        };

                                        update.Updates.Add(valueUpdate);
                                    }
                                }
                            }

                            // The lists are copied before the sets are cleared, so the response
                            // keeps the values that were reported.
                            update.NonexistentTags = subscription.NonexistentTags.ToList();
                            update.CreatedTags = subscription.CreatedTags.ToList();
                            update.DeletedTags = subscription.DeletedTags.ToList();
                            // Clearing here makes the next pull or push report only changes that
                            // happen after this one.
                            subscription.CreatedTags.Clear();
                            subscription.DeletedTags.Clear();
                            subscription.UpdatedTags.Clear();

                            responseUpdates.Add(update);
                        }
                    }
                    else
                    {
                        invalidSubscriptionIds.Add(id);
                    }
                }
            }
            return responseUpdates;
        }

        /// <summary>
        /// Meant to be called on a fixed tick. Each BatchInterval subscription counts down one step
        /// per call, and when its counter reaches zero it is pushed and the counter is reset. For
        /// example, with BatchIntervalSeconds 5 the counter starts at 5 on subscribe. It reaches 0
        /// on the fifth call, is reset to 5, and the next push comes five calls later.
        /// </summary>
        public void SendBatchUpdates()
        {
            // Skips all work while no BatchInterval subscription exists; the flag is set by
            // ProcessSubscribeCore and UnsubscribeCore.
            if (_batchIntervalPaused) return;

            lock (_subscriptions)
            {
                List<Subscription> updateSubscriptions = new List<Subscription>();
                foreach (var subscriptionKVP in _subscriptions)
                {
                    var subscription = subscriptionKVP.Value;
                    if (subscription.Options.UpdateMode == UpdateMode.BatchInterval)
                    {
                        // Counters of other modes are never touched. Only BatchInterval
                        // subscriptions count down.
                        subscription.IntervalCounter--;
                        if (subscription.IntervalCounter == 0)
                        {
                            subscription.IntervalCounter = subscription.Options.BatchIntervalSeconds;
                            updateSubscriptions.Add(subscription);
                        }
                    }
                }
                // When no subscription is due, the tag records are not locked at all.
                if (updateSubscriptions.Any())
                {
                    Dictionary<Subscription, List<SubscriptionUpdate>> dict = new Dictionary<Subscription, List<SubscriptionUpdate>>();
                    // Updates are built from the shared records under _tagRecords, the same way as
                    // in ProcessGetUpdates, including the UpdatesOnly filter.
                    lock (_tagRecords)
                    {
                        foreach (var subscription in updateSubscriptions)
                        {
                            var updates = new List<UpdateWithAggregatesAndMetadata>();
                            foreach (var tag in subscription.Tags)
                            {
                                // A tag must exist, have a shared record, and have metadata in the
                                // subscription before its latest value is sent.
                                if (!subscription.NonexistentTags.Contains(tag.Path) && _tagRecords.TryGetValue(tag, out var tagRecord) &&
                                    subscription.TagsDictionary.TryGetValue(tag.Path, out var tagData))
                                {
                                    lock (tagRecord)
                                    {
                                        if (subscription.Options.UpdatesOnly && !subscription.UpdatedTags.Contains(tag.Path)) continue;

                                        var valueUpdate = new UpdateWithAggregatesAndMetadata
                                        {
                                            Tag = tagData,
                                            Updates = new List<TimestampedValueWithAggregate>
                                            {
                                                new TimestampedValueWithAggregate
                                                {
                                                    Timestamp = tagRecord.MostRecentlyUpdatedAt.GetValueOrDefault(),
                                                    Value = new TypedValue
                                                    {
                                                        Type = tagRecord.MostRecentValueDataType,
                                                        Value = tagRecord.MostRecentValue,
                                                    },
                                                    Aggregates = tagRecord.MostRecentAggregateValue,
                                                }
                                            },
                                        };

                                        updates.Add(valueUpdate);
                                    }
                                }
                            }

                            // Each due subscription appears once in updateSubscriptions, so in
                            // practice every key holds a single update. The list form matches the
                            // pushed message's payload.
                            if (dict.TryGetValue(subscription, out var responseUpdates))
                            {
                                responseUpdates.Add(CreateSubscriptionUpdate(subscription, updates));
                            }
                            else
                            {
                                responseUpdates = new List<SubscriptionUpdate>
                                {
                                    CreateSubscriptionUpdate(subscription, updates)
                                };
                                dict[subscription] = responseUpdates;
                            }
                        }
                    }
                    foreach (var kvp in dict)
                    {
                        // The reply address is copied into a new routing source, so the message
                        // goes to wherever the latest heartbeat pointed.
                        _communicator.PublishRouted(new TagSubscriptionCommunicatorPushedUpdateRoutedMessage(new SubscriptionRoutingSource(kvp.Key.Source.ReplyTo), kvp.Value));
                    }
                    // Clearing happens after publishing, so the published updates keep the created
                    // and deleted lists that were read while building them.
                    foreach (Subscription s in updateSubscriptions)
                    {
                        s.CreatedTags.Clear();
                        s.DeletedTags.Clear();
                        s.UpdatedTags.Clear();
                    }

                }
            }
        }

        /// <summary>
        /// Shared by all websocket request and response handling: enums are written as their names,
        /// and members with default values are written rather than omitted.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Converters = new[] { new StringEnumConverter() },
            DefaultValueHandling = DefaultValueHandling.Include,
        };

        #endregion Public Methods

        #region Websocket Support

        /// <summary>
        /// Fixed reply used when the message or its header cannot be parsed. No action or
        /// correlation id is known at that point, so those fields are empty.
        /// </summary>
        private const string WebsocketGenericRequestParseErrorResponse = @"
{
    ""messageHeader"":
    {
        ""action"": """",
        ""version"": """",
        ""correlationId"": """"
    },
    ""success"": false,
    ""message"": ""Generic request parse failed"",
    ""messageBody"":
    {
    }
}
";

        /// <summary>
        /// The $ACTION, $VERSION, $CORRELATIONID and $MESSAGE markers are replaced by plain text
        /// substitution in CreateWebsocketErrorResponse.
        /// </summary>
        private const string WebsocketRequestErrorResponseTemplate = @"
{
    ""messageHeader"":
    {
        ""action"": ""$ACTION"",
        ""version"": ""$VERSION"",
        ""correlationId"": ""$CORRELATIONID""
    },
    ""success"": false,
    ""message"": ""$MESSAGE"",
    ""messageBody"":
    {
    }
}
";

        /// <summary>
        /// Entry point for websocket traffic. The body is decoded as UTF-8 JSON, and only
        /// messageHeader.action is read, to choose a handler. Each handler then parses the full
        /// body again into its own typed request and returns the JSON response text.
        /// </summary>
        public string ProcessWebSocketMessage(TagSubscriptionCommunicatorMessageWrapperRequest request)
        {
            var data = System.Text.Encoding.UTF8.GetString(request.Body);
            _logger.Log(_traceRequests, "ProcessMessageWrapper: data={0}", data);

            string action;
            try
            {
                dynamic jsonObject = JObject.Parse(data);
                // The header is turned back into text and parsed as its own object so its action
                // can be read through dynamic member access. A body without a header fails here
                // and is caught below.
                dynamic messageHeader = JObject.Parse(jsonObject.messageHeader.ToString());
                action = messageHeader.action;
            }
            catch (Exception)
            {
                // Any failure while parsing or reading the action, not only JSON errors, produces
                // the generic parse error reply.
                return WebsocketGenericRequestParseErrorResponse;
            }

            // Action names are matched exactly, including case.
            switch (action)
            {
                case "subscribe": return ProcessWebsocketSubscribeRequest(request);
                case "unsubscribe": return ProcessWebsocketUnsubscribeRequest(request);
                case "heartbeat": return ProcessWebsocketSubscriptionHeartbeatRequest(request);
                case "query-values": return ProcessWebsocketQueryValuesRequest(request);
                // An unknown action, or a header without an action, produces an empty reply string
                // rather than an error message.
                default: return string.Empty;
            }
        }

        #endregion Websocket Support

        #region Private Helpers

        /// <summary>
        /// Shared path for ingestion and aggregate resets. Each update for a subscribed tag is
        /// folded into the tag's shared record, keeping only values newer than the stored one. Tags
        /// whose record was inactive are collected as created, and other changed tags as updated.
        /// Those sets are then applied to every subscription holding the tags. Auto subscriptions
        /// whose tags changed are collected and pushed after the locks are released.
        /// </summary>
        [SuppressMessage(
            "Globalization", 
            "CA1305:Specify IFormatProvider", 
            Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void HandleReceivedValueUpdates(List<UpdateWithAggregates> updates)
        {
            // immediateUpdates maps each Auto subscription to the paths that changed in this
            // batch. updated and created gather tags so subscription sets are changed once per
            // tag, after all updates are folded in.
            var immediateUpdates = new Dictionary<Subscription, HashSet<string>>();
            var updated = new HashSet<TagInWorkspace>();
            var created = new HashSet<TagInWorkspace>();
            lock (_subscriptions)
            {
                lock (_subscribedTags)
                {
                    foreach (var update in updates)
                    {
                        var tag = new TagInWorkspace(update.Path, update.Workspace);
                        if (_subscribedTags.TryGetValue(tag, out var subscriptionIds))
                        {
                            lock (_tagRecords)
                            {
                                if (_tagRecords.TryGetValue(tag, out var tagRecord))
                                {
                                    lock (tagRecord)
                                    {
                                        // record whether inactive so we know if we should trigger created tags
                                        var wasInactive = !tagRecord.Active;
                                        // An inactive record means the tag was deleted or not
                                        // found at subscribe time, so its first value marks it as
                                        // created rather than updated.
                                        if (wasInactive)
                                        {
                                            created.Add(tagRecord.TagName);
                                            tagRecord.Active = true;
                                        }
                                        // Values are applied oldest first, so the record ends on
                                        // the newest one. For example, with a stored time of 10:00
                                        // and values at 10:02, 09:59 and 10:01, the sort gives
                                        // 09:59, 10:01, 10:02. The first is skipped as older, and
                                        // the record ends at 10:02.
                                        foreach (var recentUpdate in update.Updates.OrderBy(u => u.Timestamp))
                                        {
                                            // A null timestamp, as after a deletion or before any
                                            // value, accepts the first value whatever its time. An
                                            // equal timestamp is not newer and does not replace
                                            // the stored value.
                                            if (tagRecord.MostRecentlyUpdatedAt == null || recentUpdate.Timestamp > tagRecord.MostRecentlyUpdatedAt)
                                            {
                                                // A tag that was inactive is reported only as
                                                // created, not also as updated, for this batch.
                                                if (!wasInactive)
                                                {
                                                    updated.Add(tagRecord.TagName);
                                                }
                                                tagRecord.MostRecentlyUpdatedAt = recentUpdate.Timestamp;
                                                tagRecord.MostRecentValue = recentUpdate.Value.Value;
                                                tagRecord.MostRecentValueDataType = recentUpdate.Value.Type;
                                                tagRecord.MostRecentAggregateValue = recentUpdate.Aggregates;
                                                // Only Auto subscriptions are queued for an
                                                // immediate push. Pull and batch subscriptions see
                                                // the change through UpdatedTags instead.
                                                foreach (var id in subscriptionIds)
                                                {
                                                    if (_subscriptions.TryGetValue(id, out var subscription) && 
                                                        subscription.Options.UpdateMode == UpdateMode.Auto)
                                                    {
                                                        if (immediateUpdates.TryGetValue(subscription, out var tags))
                                                        {
                                                            tags.Add(tagRecord.TagName.Path);
                                                        }
                                                        else
                                                        {
                                                            immediateUpdates[subscription] = new HashSet<string> { tagRecord.TagName.Path };
                                                        }
                                                    }
                                                }
                                            }
                                            // Logged for every value in the update, including ones
                                            // skipped as older, so the line shows the record's
                                            // current state after each step.
                                            _logger.Log(_traceTagIngestion, "{0}: Value={1} Type={2} at {3}", tagRecord.TagName, tagRecord.MostRecentValue, tagRecord.MostRecentValueDataType, tagRecord.MostRecentlyUpdatedAt.GetValueOrDefault().ToString(DateTimeFormat));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            _logger.Log(_traceTagIngestion, "{0}: Not subscribed", update.Path);
                        }
                    }
                    
                    // created holds only tags found in _subscribedTags above, and the locks have
                    // been held since, so the indexer lookups here cannot miss.
                    foreach (var tag in created)
                    {
                        var subscriptionIds = _subscribedTags[tag];
                        foreach (var id in subscriptionIds)
                        {
                            var subscription = _subscriptions[id];
                            subscription.CreatedTags.Add(tag.Path);
                            subscription.NonexistentTags.Remove(tag.Path);
                        }
                    }
                    // UpdatedTags is what the UpdatesOnly filter checks in pulls, batch pushes and
                    // immediate pushes.
                    foreach (TagInWorkspace tag in updated)
                    {
                        foreach (var id in _subscribedTags[tag])
                        {
                            _subscriptions[id].UpdatedTags.Add(tag.Path);
                        }
                    }
                }
            }
            // The push happens after the locks are released. PushImmediateUpdates takes them
            // again and skips a subscription removed in between.
            PushImmediateUpdates(immediateUpdates);
        }

        /// <summary>
        /// Sends one pushed message to each queued subscription that is still registered. It
        /// includes the latest values of its existing tags and its created, deleted and nonexistent
        /// lists, then clears the created, updated and deleted sets. It takes the locks itself, so
        /// callers must call it only after releasing theirs.
        /// </summary>
        private void PushImmediateUpdates(Dictionary<Subscription, HashSet<string>> immediateUpdates)
        {
            // An empty map returns before any lock is taken.
            if (!immediateUpdates.Any()) return;

            lock (_subscriptions)
            {
                lock (_subscribedTags)
                {
                    foreach (var subscription in immediateUpdates.Keys)
                    {
                        // A subscription removed after it was queued is skipped, so nothing is
                        // pushed for it.
                        if (!_subscriptions.ContainsKey(subscription.SubscriptionId)) continue;
                        // A null set, as queued by NotifyTagsDeleted, means no new values. With
                        // UpdatesOnly, only tags already in UpdatedTags are then sent.
                        var newTags = immediateUpdates[subscription] ?? new HashSet<string>();
                        var updates = new List<UpdateWithAggregatesAndMetadata>();
                        lock (_tagRecords)
                        {
                            foreach (var tag in subscription.Tags)
                            {
                                // A tag created by ingestion has no metadata until the tag
                                // service announces it, and is skipped until then.
                                if (!subscription.NonexistentTags.Contains(tag.Path) && subscription.TagsDictionary.TryGetValue(tag.Path, out var tagData))
                                {
                                    // Without UpdatesOnly, every existing tag with metadata is
                                    // sent. With it, only tags changed in this batch or since the
                                    // last report are sent.
                                    if (!subscription.Options.UpdatesOnly || newTags.Contains(tag.Path) || subscription.UpdatedTags.Contains(tag.Path))
                                    {
                                        // The indexer relies on every tag of a registered
                                        // subscription having a record, which holds because
                                        // records are removed only when their last subscriber
                                        // goes.
                                        var tagRecord = _tagRecords[new TagInWorkspace(tag.Path, subscription.Workspace)];
                                        lock (tagRecord)
                                        {
                                            var valueUpdate = new UpdateWithAggregatesAndMetadata
                                            {
                                                Tag = tagData,
                                                Updates = new List<TimestampedValueWithAggregate>
                                                {
                                                    new TimestampedValueWithAggregate
                                                    {
                                                        Timestamp = tagRecord.MostRecentlyUpdatedAt.GetValueOrDefault(),
                                                        Value = new TypedValue
                                                        {
                                                            Type = tagRecord.MostRecentValueDataType,
                                                            Value = tagRecord.MostRecentValue,
                                                        },
                                                        Aggregates = tagRecord.MostRecentAggregateValue,
                                                    }
                                                },
                                            };

                                            updates.Add(valueUpdate);
                                        }
                                    }
                                }
                            }
                        }
                        _logger.Log(_traceInfo, "PushImmediateUpdates pushing data for alias=" + subscription.Alias + " replyTo=" + subscription.Source.ReplyTo + " subscriptionId=" + subscription.SubscriptionId);
                        _communicator.PublishRouted(new TagSubscriptionCommunicatorPushedUpdateRoutedMessage(subscription.Source, new List<SubscriptionUpdate>
                        {
                            CreateSubscriptionUpdate(subscription, updates)
                        }));
                        // Cleared after publishing, so the next pull or push reports only later
                        // changes.
                        subscription.CreatedTags.Clear();
                        subscription.UpdatedTags.Clear();
                        subscription.DeletedTags.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Builds one update entry from the subscription's current sets. It copies them into new
        /// lists, so clearing the sets afterwards does not change what was built.
        /// </summary>
        private static SubscriptionUpdate CreateSubscriptionUpdate(Subscription subscription, List<UpdateWithAggregatesAndMetadata> updates)
        {
            var update = new SubscriptionUpdate
            {
                SubscriptionId = subscription.SubscriptionId,
                Alias = subscription.Alias,
                CreatedTags = subscription.CreatedTags.ToList(),
                DeletedTags = subscription.DeletedTags.ToList(),
                NonexistentTags = subscription.NonexistentTags.ToList(),
                Updates = updates,
                Workspace = subscription.Workspace,
            };

            return update;
        }

        /// <summary>
        /// Must be called while holding the _subscriptions lock. It returns true only for an
        /// existing subscription that the caller owns or may manage in its workspace. An existing
        /// subscription the caller may not access still comes back through the out parameter with a
        /// false result, and callers ignore it in that case.
        /// </summary>
        private bool TryGetSubscription(string id, AuthResult authResult, out Subscription subscription)
        {
            if (_subscriptions.TryGetValue(id, out subscription))
            {
                // Ownership is checked first, so the policy evaluation runs only for subscriptions
                // the caller does not own.
                return subscription.Owner == authResult.User?.Id ||
                       PolicyEvaluator.IsAllowed(new ResourceId(id, subscription.Workspace), "tag-subscription:Manage", authResult.Policies);
            }
            return false;
        }

        /// <exception cref="ArgumentNullException"><paramref name="tags" /> is <see langword="null" />.</exception>
        private ResultTuple<string> ProcessSubscribeCore(AuthResult authResult, string apiKey, IRoutingSource source, string alias, List<string> tags, string workspace, SubscriptionOptions options, bool webSocketSubscription, List<string> nonexistentTags)
        {
            _logger.Log(_traceRequests, "ProcessSubscribeCore: Subscribe request received: alias={0}", alias);
            // Both a null and an empty tag list throw ArgumentNullException. The websocket path
            // catches it and turns it into an error reply.
            if (tags?.Any() != true)
            {
                throw new ArgumentNullException(nameof(tags));
            }

            // Without an explicit workspace, the caller's default workspace is used. If neither
            // exists, the request is rejected below as unauthorized.
            workspace = workspace ?? authResult?.DefaultWorkspace?.Id;
            // Only a completed authentication is accepted, and this check comes before any request
            // is sent to the tag service.
            if (authResult?.Status != AuthStatus.Completed || workspace == null)
            {
                return new ResultTuple<string>(new Error(WebServicesErrorCodes.Unauthorized));
            }

            // Call TagInfoQueryTags to validate tags and get initial tag info
            var tiqtTimer = Environment.TickCount;
            // Asks the tag service for the requested paths in the chosen workspace. The reply
            // lists the tags that exist and supplies their metadata. The caller's API key is
            // copied into the header.
            var tagInfoRequest = new TagInfoQueryTagsRequest(tags, null!, null!, 0, 0, true, new List<string> { workspace });
            tagInfoRequest.Header.ApiKey = apiKey;
            var tagInfoResponse = _communicator.PublishRequest(tagInfoRequest);
            var tiqtTimer2 = Environment.TickCount;
            _logger.Log(_traceInfo, $"{tiqtTimer2 - tiqtTimer} msecs to get TagInfoQueryResponse on Subscribe to {tags.Count} tags");
            // A null reply means the tag service did not answer. An error reply is passed on
            // unchanged. Either way nothing has been registered yet.
            if (tagInfoResponse == null)
            {
                return new ResultTuple<string>(new Error(TagErrorCodes.TagInfoServiceFailedToRespond));
            }
            if (tagInfoResponse.HasError)
            {
                return new ResultTuple<string>(tagInfoResponse.Error);
            }
            // A fresh GUID string is the subscription's key and the id returned to the client.
            var subscriptionId = Guid.NewGuid().ToString();
            // The batch counter starts at the full interval, so the first batch push comes after
            // BatchIntervalSeconds calls of SendBatchUpdates. The heartbeat time starts now, so a
            // new subscription has a full timeout before it can expire.
            var subscription = new Subscription
            {
                SubscriptionId = subscriptionId,
                Alias = alias,
                Tags = new HashSet<TagInWorkspace>(tags.Select(t => new TagInWorkspace(t, workspace))),
                Workspace = workspace,
                Owner = authResult.User?.Id,
                TagsDictionary = new Dictionary<string, Tag>(),
                Options = options,
                Source = new SubscriptionRoutingSource(source.ReplyTo),
                WebSocketSubscription = webSocketSubscription,
                LastHeartbeatAt = DateTime.UtcNow,
                IntervalCounter = options.BatchIntervalSeconds
            };
            // Metadata is stored per path for every tag the service returned, and pulls and pushes
            // read it from here.
            var queryResponse = tagInfoResponse.ToTagInfoQueryTagsResponse();

            foreach (var tag in queryResponse.Tags)
            {
                subscription.TagsDictionary[tag.Path] = tag;
            }
            
            // Add nonexistent tags to subscription
            var tagsInResponse = queryResponse.Tags.Select(t => t.Path);
            // Each requested tag goes either to the caller's nonexistentTags list or to
            // existingTags. Because Tags is a set, a path repeated in the request is handled once.
            List<string> existingTags = new List<string>();
            foreach (var tagPath in subscription.Tags)
            {
                if (!tagsInResponse.Contains(tagPath.Path))
                {
                    nonexistentTags.Add(tagPath.Path);
                }
                else
                {
                    existingTags.Add(tagPath.Path);
                }
            }
            // Every entry of the caller's list, including any it held before this call, is marked
            // as nonexistent in the subscription.
            foreach (var path in nonexistentTags)
            {
                subscription.NonexistentTags.Add(path);
            }
            // All three dictionaries stay locked through the current value query and registration,
            // so no broadcast can change these tags in between. Broadcasts and requests wait until
            // the query returns.
            lock (_subscriptions)
            {
                lock (_subscribedTags)
                {
                    lock (_tagRecords)
                    {
                        // Tags that some subscription already holds have records kept current by
                        // ingestion, so only tags new to this store have their current values
                        // fetched.
                        existingTags.RemoveAll(p => _subscribedTags.ContainsKey(new TagInWorkspace(p, workspace)));
                        List<CurrentValues>? currentValues = null;
                        // When every existing tag is already subscribed, or none exist, no current
                        // value request is sent.
                        if (existingTags.Count > 0)
                        {
                            var tCvTimer = Environment.TickCount;
                            var currentValuesRequest = new TagCvQueryCurrentValuesByPathRequest(existingTags, true, workspace);
                            currentValuesRequest.Header.ApiKey = apiKey;
                            var currentValuesResponse = _communicator.PublishRequest(currentValuesRequest);
                            var tCvTimer2 = Environment.TickCount;
                            _logger.Log(_traceInfo, $"{tCvTimer2 - tCvTimer} msecs to get TagCvQueryCurrentValuesByPathResponse on Subscribe to {existingTags.Count} tags");
                            if (currentValuesResponse == null)
                            {
                                // Returning here leaves nothing registered: the subscription is
                                // only added to _subscriptions, and the batch interval count
                                // raised, after the tag loop below.
                                return new ResultTuple<string>(new Error(TagErrorCodes.TagCurrentValueServiceFailedToRespond));
                            }
                            if (currentValuesResponse.HasError)
                            {
                                return new ResultTuple<string>(currentValuesResponse.Error);
                            }
                            currentValues = currentValuesResponse.ToTagCvQueryCurrentValuesByPathResponse().Values;
                        }

                        // Registers each tag of the new subscription. A tag new to the store gets
                        // an id set and a fresh record, with its data type taken from the tag
                        // service reply when the tag exists.
                        foreach (var tagPath in subscription.Tags)
                        {
                            bool isActive = !subscription.NonexistentTags.Contains(tagPath.Path);
                            // Tag lookups use path plus workspace, so the same path in two
                            // workspaces has two separate entries.
                            if (!_subscribedTags.TryGetValue(tagPath, out HashSet<string>? s))
                            {
                                _subscribedTags[tagPath] = s = new HashSet<string>();
                                // Creating the record together with the id set keeps both
                                // dictionaries on the same keys, which UnsubscribeCore and
                                // PushImmediateUpdates rely on.
                                _tagRecords[tagPath] = new TagRecord() { TagName = tagPath };
                                if (isActive)
                                {
                                    var tag = queryResponse.Tags.First(t => t.Path == tagPath.Path);
                                    _tagRecords[tagPath].MostRecentValueDataType = tag.Type;
                                }
                            }
                            // Existing tags start in UpdatedTags, so the first report after
                            // subscribing includes their values even with UpdatesOnly.
                            if (isActive)
                            {
                                subscription.UpdatedTags.Add(tagPath.Path);
                            }
                            // The shared record's Active flag is set from this subscription's
                            // view. For a tag other subscriptions already hold, this overwrites
                            // the value they left.
                            _tagRecords[tagPath].Active = isActive;
                            s.Add(subscriptionId);
                        }
                        // Current values are written into records only for tags that were fetched
                        // above. Values for paths without a record are ignored.
                        if (currentValues != null)
                        {
                            foreach (var cv in currentValues)
                            {
                                if (_tagRecords.TryGetValue(new TagInWorkspace(cv.Path, workspace), out var tagRecord))
                                {
                                    lock (tagRecord)
                                    {
                                        var tv = cv.Current;
                                        tagRecord.MostRecentlyUpdatedAt = tv.Timestamp;
                                        tagRecord.MostRecentValue = tv.Value.Value;
                                        tagRecord.MostRecentValueDataType = tv.Value.Type;
                                        tagRecord.MostRecentAggregateValue = cv.Aggregates;
                                    }
                                }
                            }
                        }
                        // The subscription becomes visible only after all of its tags and records
                        // exist. Because of that, ingestion and push never look up a subscription
                        // whose tags are missing from _subscribedTags or _tagRecords.
                        // The batch timer only runs while at least one BatchInterval subscription
                        // exists. The count goes 0 to 1 here to unpause it, and UnsubscribeCore
                        // takes it back to 0 to pause it, both under the _subscriptions lock.
                        if (subscription.Options.UpdateMode == UpdateMode.BatchInterval)
                        {
                            _batchIntervalSubscriptionCount++;
                            if (_batchIntervalSubscriptionCount == 1)
                            {
                                _batchIntervalPaused = false;
                            }
                        }
                        _subscriptions[subscriptionId] = subscription;
                    }
                }
            }
            return new ResultTuple<string>(subscriptionId);
        }

        /// <summary>
        /// Removes one subscription. The caller must hold the _subscriptions lock and the id must
        /// exist, or the indexer throws KeyNotFoundException. The subscription's id is taken out of
        /// each tag's set. When a tag loses its last subscriber, its id set and its shared record
        /// are both dropped.
        /// </summary>
        private void UnsubscribeCore(string id)
        {
            var subscription = _subscriptions[id];
            // _tagRecords is locked inside _subscribedTags, and only while removing, which keeps
            // the lock order used everywhere else.
            lock (_subscribedTags)
            {
                foreach (var tagPath in subscription.Tags)
                {
                    var subscriptionIds = _subscribedTags[tagPath];
                    subscriptionIds.Remove(id);
                    // Only the last subscriber removes the tag. Records still used by other
                    // subscriptions keep their values.
                    if (!subscriptionIds.Any())
                    {
                        _subscribedTags.Remove(tagPath);
                        lock (_tagRecords)
                        {
                            _tagRecords.Remove(tagPath);
                        }
                    }
                }
            }
            // Counts down the BatchInterval subscriptions. At zero the batch timer is paused, so
            // SendBatchUpdates stops scanning until a new one subscribes.
            if (subscription.Options.UpdateMode == UpdateMode.BatchInterval)
            {
                _batchIntervalSubscriptionCount--;
                if (_batchIntervalSubscriptionCount == 0)
                {
                    _batchIntervalPaused = true;
                }
            }
            // Removed last, so the subscription is still registered while its tags are being
            // unregistered.
            _subscriptions.Remove(id);
        }

        /// <summary>
        /// Websocket subscribe: deserializes the typed request, requires at least one tag and an
        /// options object, and subscribes through the same core as the bus request. It replies with
        /// the new id, the alias and the nonexistent tags. Error replies carry the action name but
        /// an empty version and correlation id.
        /// </summary>
        private string ProcessWebsocketSubscribeRequest(TagSubscriptionCommunicatorMessageWrapperRequest request)
        {
            var data = System.Text.Encoding.UTF8.GetString(request.Body);

            WebsocketSubscribeRequest websocketRequest;
            try
            {
                // Only JSON errors are caught here. Other failures propagate to the caller.
                websocketRequest = JsonConvert.DeserializeObject<WebsocketSubscribeRequest>(data, JsonSettings);
            }
            catch (JsonException)
            {
                return CreateWebsocketErrorResponse("subscribe", string.Empty, string.Empty, "Deserialize WebsocketSubscribeRequest failed");
            }

            var websocketSubscribeRequestBody = websocketRequest.MessageBody;
            // A missing body, a missing or empty tag list, or missing options are rejected before
            // any service is contacted.
            if (websocketSubscribeRequestBody?.Tags?.Any() != true || websocketSubscribeRequestBody.Options == null)
            {
                return CreateWebsocketErrorResponse("subscribe", string.Empty, string.Empty, "WebsocketSubscribeRequest incorrectly formatted");
            }

            List<string> nonexistentTags = new List<string>();
            ResultTuple<string> resultTuple;
            try
            {
                // The wrapper request is the routing source, so pushes for this subscription go to
                // the websocket's reply address. The true flag marks the subscription as a
                // websocket one.
                resultTuple = ProcessSubscribeCore(
                request.AuthResult,
                request.Header.ApiKey,
                request,
                websocketSubscribeRequestBody.Alias,
                websocketSubscribeRequestBody.Tags,
                websocketSubscribeRequestBody.Workspace,
                websocketSubscribeRequestBody.Options,
                true,
                nonexistentTags);
            }
            catch (ArgumentNullException)
            {
                // Raised by ProcessSubscribeCore for a null or empty tag list, and reported to the
                // client as invalid data.
                return CreateWebsocketErrorResponse("subscribe", string.Empty, string.Empty, "WebsocketSubscribeRequest contained invalid data");
            }

            if (resultTuple.HasError)
            {
                return CreateWebsocketErrorResponse("subscribe", resultTuple.Error);
            }

            // nonexistentTags was filled in place by ProcessSubscribeCore.
            var subscribeResponse = new TagSubscriptionCommunicatorSubscribeResponseBody
            {
                SubscriptionId = resultTuple.Result,
                Alias = websocketSubscribeRequestBody.Alias,
                NonexistentTags = nonexistentTags
            };

            // The request header is echoed back, so the client can match the reply by its action,
            // version and correlation id.
            var response = new WebsocketSubscribeResponseMessage
            {
                MessageHeader = websocketRequest.MessageHeader,
                Success = true,
                Message = "Subscribed",
                MessageBody = subscribeResponse
            };

            return JsonConvert.SerializeObject(response, JsonSettings);
        }

        /// <summary>
        /// Websocket unsubscribe: needs a non-empty id list. It reuses ProcessUnsubscribe and
        /// replies with success, listing the ids that were unknown or not accessible to the caller.
        /// </summary>
        private string ProcessWebsocketUnsubscribeRequest(TagSubscriptionCommunicatorMessageWrapperRequest request)
        {
            var data = System.Text.Encoding.UTF8.GetString(request.Body);

            WebsocketUnsubscribeRequest websocketRequest;
            try
            {
                websocketRequest = JsonConvert.DeserializeObject<WebsocketUnsubscribeRequest>(data, JsonSettings);
            }
            catch (JsonException)
            {
                return CreateWebsocketErrorResponse("unsubscribe", string.Empty, string.Empty, "Deserialize WebsocketUnsubscribeRequest failed");
            }

            var websocketUnsubscribeRequestBody = websocketRequest.MessageBody;
            // A missing body or an empty id list is rejected as badly formatted.
            if (websocketUnsubscribeRequestBody?.SubscriptionIds?.Any() != true)
            {
                return CreateWebsocketErrorResponse("unsubscribe", string.Empty, string.Empty, "WebsocketUnsubscribeRequest incorrectly formatted");
            }

            // Success is reported even if every id was refused; the refused ids are in
            // InvalidSubscriptionIds.
            var invalidSubscriptionIds = ProcessUnsubscribe(websocketUnsubscribeRequestBody.SubscriptionIds, request.AuthResult);

            var unsubscribeResponse = new TagSubscriptionCommunicatorUnsubscribeResponseBody
            {
                InvalidSubscriptionIds = invalidSubscriptionIds,
            };

            var response = new WebsocketUnsubscribeResponseMessage
            {
                MessageHeader = websocketRequest.MessageHeader,
                Success = true,
                Message = "Unsubscribed",
                MessageBody = unsubscribeResponse,
            };

            return JsonConvert.SerializeObject(response, JsonSettings);
        }

        /// <summary>
        /// Websocket heartbeat: needs a non-empty id list. The wrapper's reply address is passed
        /// along, so subscriptions whose route changed are redirected. It replies with the ids that
        /// were refused.
        /// </summary>
        private string ProcessWebsocketSubscriptionHeartbeatRequest(TagSubscriptionCommunicatorMessageWrapperRequest request)
        {
            var data = System.Text.Encoding.UTF8.GetString(request.Body);

            WebsocketSubscriptionHeartbeatRequest websocketRequest;
            try
            {
                websocketRequest = JsonConvert.DeserializeObject<WebsocketSubscriptionHeartbeatRequest>(data, JsonSettings);
            }
            catch (JsonException)
            {
                return CreateWebsocketErrorResponse("heartbeat", string.Empty, string.Empty, "Deserialize WebsocketSubscriptionHeartbeatRequest failed");
            }

            var websocketSubscriptionHeartbeatRequestBody = websocketRequest.MessageBody;
            if (websocketSubscriptionHeartbeatRequestBody?.SubscriptionIds?.Any() != true)
            {
                return CreateWebsocketErrorResponse("heartbeat", string.Empty, string.Empty, "WebsocketSubscriptionHeartbeatRequest incorrectly formatted");
            }

            // request.ReplyTo is compared with each subscription's stored source inside
            // ProcessSubscriptionHeartbeat.
            var invalidSubscriptionIds = ProcessSubscriptionHeartbeat(request.ReplyTo, websocketSubscriptionHeartbeatRequestBody.SubscriptionIds, request.AuthResult);

            var heartbeatResponse = new TagSubscriptionCommunicatorSubscriptionHeartbeatResponseBody
            {
                InvalidSubscriptionIds = invalidSubscriptionIds,
            };

            var response = new WebsocketSubscriptionHeartbeatResponseMessage
            {
                MessageHeader = websocketRequest.MessageHeader,
                Success = true,
                Message = "Heartbeat",
                MessageBody = heartbeatResponse,
            };

            return JsonConvert.SerializeObject(response, JsonSettings);
        }

        /// <summary>
        /// Websocket pull: needs a non-empty id list. It returns the same updates as the bus
        /// get-updates path and clears the reported change sets in the same way.
        /// </summary>
        private string ProcessWebsocketQueryValuesRequest(TagSubscriptionCommunicatorMessageWrapperRequest request)
        {
            var data = System.Text.Encoding.UTF8.GetString(request.Body);

            WebsocketQueryValuesRequest websocketRequest;
            try
            {
                websocketRequest = JsonConvert.DeserializeObject<WebsocketQueryValuesRequest>(data, JsonSettings);
            }
            catch (JsonException)
            {
                return CreateWebsocketErrorResponse("query-values", string.Empty, string.Empty, "Deserialize WebsocketQueryValuesRequest failed");
            }

            var websocketQueryValuesRequestBody = websocketRequest.MessageBody;
            if (websocketQueryValuesRequestBody?.SubscriptionIds?.Any() != true)
            {
                return CreateWebsocketErrorResponse("query-values", string.Empty, string.Empty, "WebsocketQueryValuesRequest incorrectly formatted");
            }

            // Filled in place by ProcessGetUpdates with the ids that were unknown or not
            // accessible.
            var invalidSubscriptionIds = new List<string>();
            // Reading updates clears each returned subscription's created, deleted and updated
            // sets, just as a bus pull does.
            var updates = ProcessGetUpdates(websocketQueryValuesRequestBody.SubscriptionIds, request.AuthResult, invalidSubscriptionIds);

            var queryValuesResponse = new TagSubscriptionCommunicatorGetUpdatesResponseBody
            {
                Updates = updates,
                InvalidSubscriptionIds = invalidSubscriptionIds
            };

            var response = new WebsocketQueryValuesResponseMessage
            {
                MessageHeader = websocketRequest.MessageHeader,
                Success = true,
                Message = "Queried Values",
                MessageBody = queryValuesResponse
            };

            return JsonConvert.SerializeObject(response, JsonSettings);
        }

        /// <summary>
        /// Fills the error template by plain text replacement, one marker at a time, in the order
        /// action, version, correlation id, message.
        /// </summary>
        private static string CreateWebsocketErrorResponse(string action, string version, string correlationId, string message)
        {
            return WebsocketRequestErrorResponseTemplate
                .Replace("$ACTION", action)
                .Replace("$VERSION", version)
                .Replace("$CORRELATIONID", correlationId)
                .Replace("$MESSAGE", message);
        }

        /// <summary>
        /// Used for errors returned by the subscribe core: the error's Info text becomes the
        /// message, and version and correlation id are left empty.
        /// </summary>
        private static string CreateWebsocketErrorResponse(string action, Error error)
        {
            return WebsocketRequestErrorResponseTemplate
                .Replace("$ACTION", action)
                .Replace("$VERSION", string.Empty)
                .Replace("$CORRELATIONID", string.Empty)
                .Replace("$MESSAGE", error.Info);
        }

        #endregion Private Helpers
    }
}
