// Stand-in for Google's Gmail v1 client package (Google.Apis.Gmail.v1), which the package registry
// here does not serve. It holds only the members this project calls, and sends real REST requests
// through the Google.Apis core library (BaseClientService / ClientServiceRequest<T>).

using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1
{
    /// <summary>The "users" resource.</summary>
    public class UsersResource
    {
        private readonly IClientService service;

        /// <summary>Creates the resource on the given service.</summary>
        public UsersResource(IClientService service)
        {
            this.service = service;
            Labels = new LabelsResource(service);
            Messages = new MessagesResource(service);
        }

        /// <summary>The "labels" collection.</summary>
        public virtual LabelsResource Labels { get; }

        /// <summary>The "messages" collection.</summary>
        public virtual MessagesResource Messages { get; }

        /// <summary>Gets the current user's Gmail profile.</summary>
        /// <param name="userId">The user's email address, or "me" for the authenticated user.</param>
        public virtual GetProfileRequest GetProfile(string userId) => new GetProfileRequest(service, userId);

        /// <summary>A GET request under gmail/v1/users/{userId}.</summary>
        public abstract class UserRequest<TResponse> : ClientServiceRequest<TResponse>
        {
            /// <summary>Creates the request; the subclass calls InitParameters once its own values are set.</summary>
            protected UserRequest(IClientService service, string userId) : base(service)
            {
                UserId = userId;
            }

            /// <summary>The user's email address, or "me".</summary>
            [RequestParameter("userId", RequestParameterType.Path)]
            public virtual string UserId { get; private set; }

            /// <inheritdoc/>
            public override string HttpMethod => "GET";

            /// <inheritdoc/>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("userId", Parameter("userId", "path"));
            }

            /// <summary>Describes a parameter as core's request builder requires.</summary>
            protected static Parameter Parameter(string name, string type) => new Parameter
            {
                Name = name,
                IsRequired = type == "path",
                ParameterType = type,
            };
        }

        /// <summary>GET gmail/v1/users/{userId}/profile</summary>
        public class GetProfileRequest : UserRequest<Data.Profile>
        {
            /// <summary>Creates the request.</summary>
            public GetProfileRequest(IClientService service, string userId) : base(service, userId)
            {
                InitParameters();
            }

            /// <inheritdoc/>
            public override string MethodName => "getProfile";

            /// <inheritdoc/>
            public override string RestPath => "gmail/v1/users/{userId}/profile";
        }

        /// <summary>The "labels" collection of the "users" resource.</summary>
        public class LabelsResource
        {
            private readonly IClientService service;

            /// <summary>Creates the resource on the given service.</summary>
            public LabelsResource(IClientService service)
            {
                this.service = service;
            }

            /// <summary>Lists all labels in the user's mailbox.</summary>
            /// <param name="userId">The user's email address, or "me" for the authenticated user.</param>
            public virtual ListRequest List(string userId) => new ListRequest(service, userId);

            /// <summary>GET gmail/v1/users/{userId}/labels</summary>
            public class ListRequest : UserRequest<Data.ListLabelsResponse>
            {
                /// <summary>Creates the request.</summary>
                public ListRequest(IClientService service, string userId) : base(service, userId)
                {
                    InitParameters();
                }

                /// <inheritdoc/>
                public override string MethodName => "list";

                /// <inheritdoc/>
                public override string RestPath => "gmail/v1/users/{userId}/labels";
            }
        }

        /// <summary>The "messages" collection of the "users" resource.</summary>
        public class MessagesResource
        {
            private readonly IClientService service;

            /// <summary>Creates the resource on the given service.</summary>
            public MessagesResource(IClientService service)
            {
                this.service = service;
            }

            /// <summary>Lists the messages in the user's mailbox.</summary>
            /// <param name="userId">The user's email address, or "me" for the authenticated user.</param>
            public virtual ListRequest List(string userId) => new ListRequest(service, userId);

            /// <summary>Gets the specified message.</summary>
            /// <param name="userId">The user's email address, or "me" for the authenticated user.</param>
            /// <param name="id">The ID of the message to retrieve.</param>
            public virtual GetRequest Get(string userId, string id) => new GetRequest(service, userId, id);

            /// <summary>GET gmail/v1/users/{userId}/messages</summary>
            public class ListRequest : UserRequest<Data.ListMessagesResponse>
            {
                /// <summary>Creates the request.</summary>
                public ListRequest(IClientService service, string userId) : base(service, userId)
                {
                    InitParameters();
                }

                /// <summary>Only return messages with labels matching all of these label IDs.</summary>
                [RequestParameter("labelIds", RequestParameterType.Query)]
                public virtual Repeatable<string>? LabelIds { get; set; }

                /// <summary>Include messages from SPAM and TRASH in the results.</summary>
                [RequestParameter("includeSpamTrash", RequestParameterType.Query)]
                public virtual bool? IncludeSpamTrash { get; set; }

                /// <summary>Page token to retrieve a specific page of results.</summary>
                [RequestParameter("pageToken", RequestParameterType.Query)]
                public virtual string? PageToken { get; set; }

                /// <summary>Maximum number of messages to return.</summary>
                [RequestParameter("maxResults", RequestParameterType.Query)]
                public virtual long? MaxResults { get; set; }

                /// <summary>Only return messages matching this Gmail search query.</summary>
                [RequestParameter("q", RequestParameterType.Query)]
                public virtual string? Q { get; set; }

                /// <inheritdoc/>
                public override string MethodName => "list";

                /// <inheritdoc/>
                public override string RestPath => "gmail/v1/users/{userId}/messages";

                /// <inheritdoc/>
                protected override void InitParameters()
                {
                    base.InitParameters();
                    foreach (var name in new[] { "labelIds", "includeSpamTrash", "pageToken", "maxResults", "q" })
                        RequestParameters.Add(name, Parameter(name, "query"));
                }
            }

            /// <summary>GET gmail/v1/users/{userId}/messages/{id}</summary>
            public class GetRequest : UserRequest<Data.Message>
            {
                /// <summary>Creates the request.</summary>
                public GetRequest(IClientService service, string userId, string id) : base(service, userId)
                {
                    Id = id;
                    InitParameters();
                }

                /// <summary>The ID of the message to retrieve.</summary>
                [RequestParameter("id", RequestParameterType.Path)]
                public virtual string Id { get; private set; }

                /// <summary>The format to return the message in.</summary>
                [RequestParameter("format", RequestParameterType.Query)]
                public virtual FormatEnum? Format { get; set; }

                /// <summary>Formats a message can be returned in (only those this project uses).</summary>
                public enum FormatEnum
                {
                    /// <summary>The full RFC 2822 message as a URL-safe base64 string in the "raw" field.</summary>
                    [StringValue("raw")]
                    Raw,
                }

                /// <inheritdoc/>
                public override string MethodName => "get";

                /// <inheritdoc/>
                public override string RestPath => "gmail/v1/users/{userId}/messages/{id}";

                /// <inheritdoc/>
                protected override void InitParameters()
                {
                    base.InitParameters();
                    RequestParameters.Add("id", Parameter("id", "path"));
                    RequestParameters.Add("format", Parameter("format", "query"));
                }
            }
        }
    }
}
