using System.Resources;

namespace SmartResources {
    public class ASmartResources {

        public static ResourceManager rmSmartResources;

        public static void InitialiseResources()
        {
            if (ASmartResources.rmSmartResources == null)
            {
                ASmartResources.rmSmartResources = new ResourceManager("SmartResources.ResourceApp", System.Reflection.Assembly.GetExecutingAssembly());
            }
        }
    }
}
