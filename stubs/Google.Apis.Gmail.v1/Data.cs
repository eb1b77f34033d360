// Stand-in for Google's Gmail v1 client package (Google.Apis.Gmail.v1), which the package registry
// here does not serve. It holds only the members this project calls, and sends real REST requests
// through the Google.Apis core library (BaseClientService / ClientServiceRequest<T>).
// These are the response bodies, mapped from Gmail's REST JSON with Newtonsoft.Json.

using System.Collections.Generic;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data
{
    /// <summary>A label on messages and threads.</summary>
    public class Label : IDirectResponseSchema
    {
        /// <summary>The immutable ID of the label.</summary>
        [JsonProperty("id")]
        public virtual string? Id { get; set; }

        /// <summary>The display name of the label.</summary>
        [JsonProperty("name")]
        public virtual string? Name { get; set; }

        /// <summary>The owner type of the label: "system" or "user".</summary>
        [JsonProperty("type")]
        public virtual string? Type { get; set; }

        /// <summary>Visibility in the label list: "labelShow", "labelShowIfUnread" or "labelHide".</summary>
        [JsonProperty("labelListVisibility")]
        public virtual string? LabelListVisibility { get; set; }

        /// <summary>The ETag of the item.</summary>
        public virtual string? ETag { get; set; }
    }

    /// <summary>An email message.</summary>
    public class Message : IDirectResponseSchema
    {
        /// <summary>The immutable ID of the message.</summary>
        [JsonProperty("id")]
        public virtual string? Id { get; set; }

        /// <summary>The entire message as a URL-safe base64 string (format=raw only).</summary>
        [JsonProperty("raw")]
        public virtual string? Raw { get; set; }

        /// <summary>The ETag of the item.</summary>
        public virtual string? ETag { get; set; }
    }

    /// <summary>The response of users.labels.list.</summary>
    public class ListLabelsResponse : IDirectResponseSchema
    {
        /// <summary>The labels.</summary>
        [JsonProperty("labels")]
        public virtual IList<Label>? Labels { get; set; }

        /// <summary>The ETag of the item.</summary>
        public virtual string? ETag { get; set; }
    }

    /// <summary>The response of users.messages.list.</summary>
    public class ListMessagesResponse : IDirectResponseSchema
    {
        /// <summary>The messages (ids only); absent when there are none.</summary>
        [JsonProperty("messages")]
        public virtual IList<Message>? Messages { get; set; }

        /// <summary>Token to retrieve the next page of results, absent on the last page.</summary>
        [JsonProperty("nextPageToken")]
        public virtual string? NextPageToken { get; set; }

        /// <summary>The ETag of the item.</summary>
        public virtual string? ETag { get; set; }
    }

    /// <summary>Profile for a Gmail user.</summary>
    public class Profile : IDirectResponseSchema
    {
        /// <summary>The ETag of the item.</summary>
        public virtual string? ETag { get; set; }
    }
}
