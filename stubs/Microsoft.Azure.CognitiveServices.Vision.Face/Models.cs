// Stand-in for the Azure Face SDK (Microsoft.Azure.CognitiveServices.Vision.Face.Models): the
// records the face service answers with.
using System;
using System.Collections.Generic;

namespace Microsoft.Azure.CognitiveServices.Vision.Face.Models
{
    /// <summary>
    /// Unlike the SDK's enum, this one has no Running value.
    /// </summary>
    public enum TrainingStatusType { NotStarted, Succeeded, Failed }

    public class TrainingStatus { public TrainingStatusType Status { get; set; } }

    public class Person { public Guid PersonId { get; set; } }

    public class PersistedFace { public Guid PersistedFaceId { get; set; } }

    public class DetectedFace { public Guid? FaceId { get; set; } }

    public class IdentifyCandidate
    {
        public Guid PersonId { get; set; }
        public double Confidence { get; set; }
    }

    public class IdentifyResult
    {
        public Guid FaceId { get; set; }
        public IList<IdentifyCandidate> Candidates { get; set; }
    }
}
