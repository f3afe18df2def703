// Stand-in for the Azure Face SDK (Microsoft.Azure.CognitiveServices.Vision.Face): operations on
// the persons of a person group and their faces, on the in-process store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;

namespace Microsoft.Azure.CognitiveServices.Vision.Face
{
    /// <summary>
    /// Keeps persons and their face strings in the client's shared FaceStore under its lock; unlike
    /// the Face service, name, userData, targetFace and detectionModel are dropped, and failures
    /// throw InvalidOperationException rather than the SDK's APIErrorException.
    /// </summary>
    public class PersonGroupPersonOperations
    {
        private readonly FaceClient client;

        internal PersonGroupPersonOperations(FaceClient client)
        {
            this.client = client;
        }

        public Task<Person> CreateAsync(string personGroupId, string name, string userData = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FaceStore s = client.Store;
            lock (s)
            {
                Guid id = Guid.NewGuid();
                s.GetGroup(personGroupId).Persons[id] = new List<string>();
                return Task.FromResult(new Person { PersonId = id });
            }
        }

        public Task DeleteAsync(string personGroupId, Guid personId, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FaceStore s = client.Store;
            lock (s)
            {
                if (!s.GetGroup(personGroupId).Persons.Remove(personId))
                    throw new InvalidOperationException("PersonNotFound: " + personId);
            }
            return Task.CompletedTask;
        }

        public Task<PersistedFace> AddFaceFromStreamAsync(string personGroupId, Guid personId, Stream image, string userData = null, IList<int> targetFace = null, string detectionModel = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string face = FaceStore.FaceOf(image);
            if (face == null)
                throw new InvalidOperationException("InvalidImage: no face detected");
            FaceStore s = client.Store;
            lock (s)
            {
                if (!s.GetGroup(personGroupId).Persons.TryGetValue(personId, out List<string> faces))
                    throw new InvalidOperationException("PersonNotFound: " + personId);
                faces.Add(face);
                return Task.FromResult(new PersistedFace { PersistedFaceId = Guid.NewGuid() });
            }
        }
    }
}
