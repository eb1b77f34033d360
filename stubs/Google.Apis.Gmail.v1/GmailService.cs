// Stand-in for Google's Gmail v1 client package (Google.Apis.Gmail.v1), which the package registry
// here does not serve. It holds only the members this project calls, and sends real REST requests
// through the Google.Apis core library (BaseClientService / ClientServiceRequest<T>).

using System;
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    /// <summary>The Gmail service: entry point for the Gmail REST API v1.</summary>
    public class GmailService : BaseClientService
    {
        /// <summary>Creates the service; <see cref="BaseClientService.Initializer.BaseUri"/> overrides the endpoint.</summary>
        public GmailService(BaseClientService.Initializer initializer) : base(initializer)
        {
            Users = new UsersResource(this);
        }

        /// <summary>The "users" resource.</summary>
        public virtual UsersResource Users { get; }

        /// <inheritdoc/>
        public override IList<string> Features => Array.Empty<string>();

        /// <inheritdoc/>
        public override string Name => "gmail";

        /// <inheritdoc/>
        public override string BaseUri => BaseUriOverride ?? "https://gmail.googleapis.com/";

        /// <inheritdoc/>
        public override string BasePath => "";
    }
}
