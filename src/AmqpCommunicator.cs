using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionCommunicatorMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagSubscriptionRequestMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.TagIngestion;

namespace NationalInstruments.Skyline.TagSubscription
{
    /// <summary>
    /// AMQP Communicator for microservices that handle Tag subscription requests
    /// </summary>
    public class AmqpCommunicator : MessageService
    {
        /// <summary>
        /// Also used as the routing key for the binding below and as the base of the per-instance
        /// subscriber name, so renaming it changes where requests are delivered.
        /// </summary>
        public const string Name = "TagSubscriptionCommunicator";
        private readonly TracePoint _traceRequests;
        private readonly TagSubscriptionStore _store;

        /// <summary>
        /// Returns builder for MessageService class. Has API key auth enabled.
        /// </summary>
        /// <returns>MessageServiceBuilder object</returns>
        private static MessageServiceBuilder GetServiceBuilder()
        {
            // A unique instance name gives each running copy its own subscriber queue name, built
            // from Name plus this value.
            var instanceName = GetUniqueInstanceName();

            return new MessageServiceBuilder(Name)
            {
                InstanceName = instanceName,
                SubscriberBuilder = new MessageSubscriberBuilder(GetFullName(Name, instanceName))
                {
                    CreateAuthHandler =
                        traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                }
            };
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="store">TagSubscriptionStore</param>
        /// <param name="logger">Logger used to write logs from the message subscriber objects created with this service.</param>
        public AmqpCommunicator(TagSubscriptionStore store, ITraceLogger logger) : base(GetServiceBuilder())
        {
            _store = store;
            TraceLogger = logger;
            _traceRequests = TraceLogger.MakeTracePoint("Requests");

            // The "#" wildcard binds every routing key under Name, so all request types reach this
            // subscriber and are then sorted by the callbacks below.
            Subscriber.RegisterBinding(Name, "#");
            Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorSubscribeRequest), HandleSubscribeRequest);
            Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorGetSubscriptionRequest), HandleGetSubscriptionRequest);
            Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorUnsubscribeRequest), HandleUnsubscribeRequest);
            Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorGetUpdatesRequest), HandleGetUpdatesRequest);
            Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorSubscriptionHeartbeatRequest), HandleSubscriptionHeartbeatRequest);
            Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorGetSubscriptionsRequest), HandleGetSubscriptionsRequest);
            Subscriber.RegisterCallback(typeof(TagSubscriptionCommunicatorMessageWrapperRequest), HandleMessageWrapperRequest);
            // Message handling starts only after every callback is registered; starting earlier
            // could let a request arrive with no handler for its type.
            Subscriber.StartHandlingMessages();
        }

        /// <summary>
        /// Handles a Tag Subscribe Request
        /// Subscribes a client to updates for tags. Performs subscription through the TagSubscriptionStore.
        /// If the requester is not authenticated, the service will return an unauthorized response.
        /// Otherwise, the service will return the id of the subscription.
        /// </summary>
        /// <param name="generic">Generic message</param>
        private void HandleSubscribeRequest(GenericMessage generic)
        {
            TraceLogger.Log(_traceRequests, "Subscribe");
            var request = generic.ToTagSubscriptionCommunicatorSubscribeRequest();

            TagSubscriptionCommunicatorSubscribeResponse response;
            // Every handler checks only for Unauthenticated; any other auth status is passed on to
            // the store, which receives the AuthResult for owner checks.
            if (request.AuthResult.Status == AuthStatus.Unauthenticated)
            {
                response =
                    new TagSubscriptionCommunicatorSubscribeResponse(request,
                        new Error(WebServicesErrorCodes.Unauthorized));
            }
            else
            {
                // The store fills this list with tags it could not accept; they are returned
                // alongside a successful result rather than failing the whole request.
                var invalidTags = new List<string>();
                try
                {
                    var subscribeResult = _store.ProcessSubscribe(request, invalidTags);

                    response = subscribeResult.HasError ?
                        new TagSubscriptionCommunicatorSubscribeResponse(request, subscribeResult.Error)
                        : new TagSubscriptionCommunicatorSubscribeResponse(request, subscribeResult.Result, request.Alias, invalidTags);
                }
                catch (ArgumentNullException)
                {
                    response =
                        new TagSubscriptionCommunicatorSubscribeResponse(request,
                            new Error(TagErrorCodes.TagsListCannotBeEmptyOrNull));
                }
            }

            // A response is published on every path, including errors, so the caller always gets a
            // reply.
            PublishResponse(response);
        }

        /// <summary>
        /// Handles a Tag Get Subscriptions Request
        /// Calls ProcessGetSubscriptions on store to retrieve Subscription IDs of all active subscriptions for the
        /// user that made the request.
        /// If the requester is not authenticated, the service will return an unauthorized response.
        /// </summary>
        /// <param name="generic">Generic message</param>
        private void HandleGetSubscriptionsRequest(GenericMessage generic)
        {
            TraceLogger.Log(_traceRequests, "GetSubscriptions");
            var request = generic.ToTagSubscriptionCommunicatorGetSubscriptionsRequest();
            TagSubscriptionCommunicatorGetSubscriptionsResponse response;
            if (request.AuthResult.Status == AuthStatus.Unauthenticated)
            {
                response = new TagSubscriptionCommunicatorGetSubscriptionsResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }
            else
            {
                // Only the auth result is passed, so the returned list is limited to what the
                // store associates with that caller.
                var getSubscriptionsResponse = _store.ProcessGetSubscriptions(request.AuthResult);
                response = new TagSubscriptionCommunicatorGetSubscriptionsResponse(request,
                    getSubscriptionsResponse.SubscriptionIds);
            }

            PublishResponse(response);
        }

        /// <summary>
        /// Handles a Tag Get Subscription Request
        /// Calls ProcessGetSubscription on store to get the contents of a single subscription.
        /// If the requester is not authenticated, the service will return an unauthorized response.
        /// </summary>
        /// <param name="generic">Generic message</param>
        private void HandleGetSubscriptionRequest(GenericMessage generic)
        {
            TraceLogger.Log(_traceRequests, "GetSubscription");
            var request = generic.ToTagSubscriptionCommunicatorGetSubscriptionRequest();
            TagSubscriptionCommunicatorGetSubscriptionResponse response;
            if (request.AuthResult.Status == AuthStatus.Unauthenticated)
            {
                response = new TagSubscriptionCommunicatorGetSubscriptionResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }
            else
            {
                var responseTuple = _store.ProcessGetSubscription(request);
                // On success the reply carries the full subscription state so a client can rebuild
                // it from this response alone.
                response = responseTuple.HasError
                    ? new TagSubscriptionCommunicatorGetSubscriptionResponse(request, responseTuple.Error)
                    : new TagSubscriptionCommunicatorGetSubscriptionResponse(request,
                            responseTuple.Result.ValidSubscription, responseTuple.Result.Alias,
                            responseTuple.Result.Options, responseTuple.Result.Tags,
                            responseTuple.Result.Workspace, responseTuple.Result.Owner);
            }

            PublishResponse(response);
        }

        /// <summary>
        /// Handles a Tag Unsubscribe Request
        /// Calls ProcessUnsubscribe on store to remove subscription based on provided subscription id.
        /// If the requester is not authenticated, the service will return an unauthorized response.
        /// </summary>
        /// <param name="generic">Generic message</param>
        private void HandleUnsubscribeRequest(GenericMessage generic)
        {
            TraceLogger.Log(_traceRequests, "Unsubscribe");
            var request = generic.ToTagSubscriptionCommunicatorUnsubscribeRequest();

            TagSubscriptionCommunicatorUnsubscribeResponse response;
            if (request.AuthResult.Status == AuthStatus.Unauthenticated)
            {
                response = new TagSubscriptionCommunicatorUnsubscribeResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }
            else
            {
                // Ids that are unknown or not allowed for this caller come back as invalid; the
                // request itself does not fail because of them.
                var invalidSubscriptionIds = _store.ProcessUnsubscribe(request.SubscriptionIds, request.AuthResult);
                response = new TagSubscriptionCommunicatorUnsubscribeResponse(request, invalidSubscriptionIds);
            }

            PublishResponse(response);
        }

        /// <summary>
        /// Handles a Tag Get Updates Request
        /// Calls ProcessGetUpdates on store to get any CV and metadata updates for subscription.
        /// If the requester is not authenticated, the service will return an unauthorized response.
        /// </summary>
        /// <param name="generic">Generic message</param>
        private void HandleGetUpdatesRequest(GenericMessage generic)
        {
            TraceLogger.Log(_traceRequests, "GetUpdates");
            var request = generic.ToTagSubscriptionCommunicatorGetUpdatesRequest();

            TagSubscriptionCommunicatorGetUpdatesResponse response;
            if (request.AuthResult.Status == AuthStatus.Unauthenticated)
            {
                response = new TagSubscriptionCommunicatorGetUpdatesResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }
            else
            {
                // Filled by the store with ids that could not be polled; updates for the remaining
                // ids are still returned.
                var invalidSubscriptionIds = new List<string>();
                var updates = _store.ProcessGetUpdates(request.SubscriptionIds, request.AuthResult, invalidSubscriptionIds);
                response = new TagSubscriptionCommunicatorGetUpdatesResponse(request, updates, invalidSubscriptionIds);
            }

            PublishResponse(response);
        }

        /// <summary>
        /// Handles a Tag Subscription Heartbeat Request
        /// Calls ProcessSubscriptionHeartbeat on store to track that a client is still actively subscribed.
        /// If the requester is not authenticated, the service will return an unauthorized response.
        /// </summary>
        /// <param name="generic">Generic message</param>
        private void HandleSubscriptionHeartbeatRequest(GenericMessage generic)
        {
            TraceLogger.Log(_traceRequests, "SubscriptionHeartbeat");
            var request = generic.ToTagSubscriptionCommunicatorSubscriptionHeartbeatRequest();

            TagSubscriptionCommunicatorSubscriptionHeartbeatResponse response;
            if (request.AuthResult.Status == AuthStatus.Unauthenticated)
            {
                response = new TagSubscriptionCommunicatorSubscriptionHeartbeatResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }
            else
            {
                // ReplyTo is passed so the store can record where later traffic for these
                // subscriptions should be routed.
                var invalidSubscriptionIds = _store.ProcessSubscriptionHeartbeat(request.ReplyTo,
                    request.SubscriptionIds, request.AuthResult);
                response = new TagSubscriptionCommunicatorSubscriptionHeartbeatResponse(request, invalidSubscriptionIds);
            }

            PublishResponse(response);
        }

        /// <summary>
        /// Handles a Tag Message Wrapper Request
        /// Calls ProcessWebSocketMessage on store to parse the message wrapper object and process the
        /// subscription as if it was one of the direct requests.   Returns a result of Websocket response
        /// containing the right JSON data.
        /// If the requester is not authenticated, the service will return an unauthorized response.
        /// </summary>
        /// <param name="generic">Generic message</param>
        private void HandleMessageWrapperRequest(GenericMessage generic)
        {
            TraceLogger.Log(_traceRequests, "MessageWrapper");
            var request = generic.ToTagSubscriptionCommunicatorMessageWrapperRequest();

            TagSubscriptionCommunicatorMessageWrapperResponse response;
            if (request.AuthResult.Status == AuthStatus.Unauthenticated)
            {
                response = new TagSubscriptionCommunicatorMessageWrapperResponse(request,
                    new Error(WebServicesErrorCodes.Unauthorized));
            }
            else
            {
                // The store returns a JSON string; it is sent as UTF-8 bytes because the wrapper
                // response carries raw bytes.
                string responseString = _store.ProcessWebSocketMessage(request);
                response = new TagSubscriptionCommunicatorMessageWrapperResponse(request,
                    System.Text.Encoding.UTF8.GetBytes(responseString));
            }

            PublishResponse(response);
        }
    }
}
