using System.Drawing;
using SmartResources;
using Xunit;

namespace SmartSuite.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void StringsAndImagesAreLookedUpByKey()
        {
            ASmartResources.InitialiseResources();
            Assert.Equal("Compra limitada a 5 títulos", string.Format(ASmartResources.rmSmartResources.GetString("Compra_limitada_a_0_bilhetes"), 5));
            Assert.IsAssignableFrom<Image>(ASmartResources.rmSmartResources.GetObject("ticket192"));
        }
    }
}
