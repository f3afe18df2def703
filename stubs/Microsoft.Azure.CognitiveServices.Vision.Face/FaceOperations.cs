// Stand-in for the Azure Face SDK (Microsoft.Azure.CognitiveServices.Vision.Face): face detection
// and identification against a trained person group, on the in-process store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.CognitiveServices.Vision.Face.Models;

namespace Microsoft.Azure.CognitiveServices.Vision.Face
{
    public class FaceOperations
    {
        private readonly FaceClient client;

        internal FaceOperations(FaceClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The Face service locates each face in the picture. Here any non-empty stream counts as
        /// exactly one face, keyed by its bytes, and an empty stream gives no face.
        /// </summary>
        public Task<IList<DetectedFace>> DetectWithStreamAsync(Stream image, bool? returnFaceId = true, bool? returnFaceLandmarks = false, IList<string> returnFaceAttributes = null, string recognitionModel = null, bool? returnRecognitionModel = false, string detectionModel = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            IList<DetectedFace> faces = new List<DetectedFace>();
            string face = FaceStore.FaceOf(image);
            if (face != null)
            {
                Guid id = Guid.NewGuid();
                FaceStore s = client.Store;
                lock (s)
                    s.DetectedFaces[id] = face;
                faces.Add(new DetectedFace { FaceId = returnFaceId == false ? (Guid?)null : id });
            }
            return Task.FromResult(faces);
        }

        /// <summary>
        /// Every candidate gets confidence 1.0 and confidenceThreshold is ignored, whereas the
        /// service scores similarity against the threshold.
        /// </summary>
        public Task<IList<IdentifyResult>> IdentifyAsync(IList<Guid?> faceIds, string personGroupId = null, string largePersonGroupId = null, int? maxNumOfCandidatesReturned = 1, double? confidenceThreshold = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            IList<IdentifyResult> results = new List<IdentifyResult>();
            FaceStore s = client.Store;
            lock (s)
            {
                FaceStore.Group g = s.GetGroup(personGroupId);
                foreach (Guid? id in faceIds)
                {
                    if (id == null || !s.DetectedFaces.TryGetValue(id.Value, out string face))
                        throw new InvalidOperationException("FaceNotFound: " + id);
                    results.Add(new IdentifyResult
                    {
                        FaceId = id.Value,
                        Candidates = s.Identify(g, face).Take(maxNumOfCandidatesReturned ?? 1).Select(p => new IdentifyCandidate { PersonId = p, Confidence = 1.0 }).ToList()
                    });
                }
            }
            return Task.FromResult(results);
        }
    }
}
