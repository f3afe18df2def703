// Stand-in for the Azure Face SDK (Microsoft.Azure.CognitiveServices.Vision.Face): person group
// operations, on the in-process store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;

namespace Microsoft.Azure.CognitiveServices.Vision.Face
{
    public class PersonGroupOperations
    {
        private readonly FaceClient client;

        internal PersonGroupOperations(FaceClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// No format check on the id, which the service limits to lower-case letters, digits, '-'
        /// and '_'.
        /// </summary>
        public Task CreateAsync(string personGroupId, string name, string userData = null, string recognitionModel = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FaceStore s = client.Store;
            lock (s)
            {
                if (s.Groups.ContainsKey(personGroupId))
                    throw new InvalidOperationException("PersonGroupExists: " + personGroupId);
                s.Groups[personGroupId] = new FaceStore.Group { Name = name, UserData = userData, RecognitionModel = recognitionModel };
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync(string personGroupId, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FaceStore s = client.Store;
            lock (s)
            {
                s.GetGroup(personGroupId);
                s.Groups.Remove(personGroupId);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The service trains in the background and reports Running meanwhile. Here training ends
        /// before the task returns, as a copy of each person's faces.
        /// </summary>
        public Task TrainAsync(string personGroupId, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FaceStore s = client.Store;
            lock (s)
            {
                FaceStore.Group g = s.GetGroup(personGroupId);
                g.Trained = g.Persons.ToDictionary(p => p.Key, p => new List<string>(p.Value));
            }
            return Task.CompletedTask;
        }

        public Task<TrainingStatus> GetTrainingStatusAsync(string personGroupId, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FaceStore s = client.Store;
            lock (s)
            {
                FaceStore.Group g = s.GetGroup(personGroupId);
                return Task.FromResult(new TrainingStatus { Status = g.Trained == null ? TrainingStatusType.NotStarted : TrainingStatusType.Succeeded });
            }
        }
    }
}
