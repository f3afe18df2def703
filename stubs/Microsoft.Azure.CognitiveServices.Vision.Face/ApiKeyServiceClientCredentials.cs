// Stand-in for the Azure Face SDK (Microsoft.Azure.CognitiveServices.Vision.Face): the
// subscription-key credentials handed to FaceClient. Nothing is sent anywhere.
using Microsoft.Rest;

namespace Microsoft.Azure.CognitiveServices.Vision.Face
{
    public class ApiKeyServiceClientCredentials : ServiceClientCredentials
    {
        public ApiKeyServiceClientCredentials(string subscriptionKey)
        {
            if (string.IsNullOrEmpty(subscriptionKey))
                throw new System.ArgumentNullException(nameof(subscriptionKey));
        }
    }
}
