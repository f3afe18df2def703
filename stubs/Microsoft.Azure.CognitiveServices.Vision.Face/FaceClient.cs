// Stand-in for the Azure Face SDK (Microsoft.Azure.CognitiveServices.Vision.Face): the client of
// the cloud face service. No network: person groups, persons and faces live in this process,
// one store per Endpoint, shared by every client of that endpoint.
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Rest;

namespace Microsoft.Azure.CognitiveServices.Vision.Face
{
    public class FaceClient : IDisposable
    {
        private static readonly Dictionary<string, FaceStore> stores = new Dictionary<string, FaceStore>();

        public string Endpoint { get; set; }
        public PersonGroupOperations PersonGroup { get; }
        public PersonGroupPersonOperations PersonGroupPerson { get; }
        public FaceOperations Face { get; }

        public FaceClient(ServiceClientCredentials credentials, params DelegatingHandler[] handlers)
        {
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));
            PersonGroup = new PersonGroupOperations(this);
            PersonGroupPerson = new PersonGroupPersonOperations(this);
            Face = new FaceOperations(this);
        }

        internal FaceStore Store
        {
            get
            {
                if (string.IsNullOrEmpty(Endpoint))
                    throw new InvalidOperationException("Endpoint is not set");
                lock (stores)
                {
                    if (!stores.TryGetValue(Endpoint, out FaceStore store))
                        stores[Endpoint] = store = new FaceStore();
                    return store;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
