// Stand-in for the Team Foundation client assembly Microsoft.TeamFoundation.Client (not available
// here): the project collection, connected to the stand-in server of Microsoft.TeamFoundation.Common.
using System;
using Microsoft.TeamFoundation.StandIn;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollection
    {
        public TfsTeamProjectCollection(Uri uri)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            // Connecting reads the server's state: no server, no collection.
            ServerState.Load();
        }

        public Uri Uri { get; }

        /// <summary>Creates a service of the collection, such as VersionControlServer, bound to it.</summary>
        public object GetService(Type serviceType) => Activator.CreateInstance(serviceType, this);
    }
}
