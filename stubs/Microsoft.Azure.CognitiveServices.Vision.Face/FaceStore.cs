// Stand-in for the Azure Face SDK (Microsoft.Azure.CognitiveServices.Vision.Face): what the cloud
// service keeps. A "face" is the image itself: two images are the same face when their bytes
// are equal (SHA-256). Identification uses the persons as they were at the last training.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Microsoft.Azure.CognitiveServices.Vision.Face
{
    internal class FaceStore
    {
        internal class Group
        {
            public string Name, UserData, RecognitionModel;
            public Dictionary<Guid, List<string>> Persons = new Dictionary<Guid, List<string>>();
            public Dictionary<Guid, List<string>> Trained;
        }

        public readonly Dictionary<string, Group> Groups = new Dictionary<string, Group>();
        public readonly Dictionary<Guid, string> DetectedFaces = new Dictionary<Guid, string>();

        public Group GetGroup(string personGroupId)
        {
            if (personGroupId == null || !Groups.TryGetValue(personGroupId, out Group g))
                throw new InvalidOperationException("PersonGroupNotFound: " + personGroupId);
            return g;
        }

        public static string FaceOf(Stream image)
        {
            MemoryStream ms = new MemoryStream();
            image.CopyTo(ms);
            if (ms.Length == 0)
                return null;
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(ms.ToArray()));
        }

        public List<Guid> Identify(Group g, string face)
        {
            if (g.Trained == null)
                throw new InvalidOperationException("PersonGroupNotTrained");
            return g.Trained.Where(p => p.Value.Contains(face)).Select(p => p.Key).ToList();
        }
    }
}
