/*
 * Checks that after InitialiseResources a format string and an image can be fetched by key.
 */
using System.Drawing;
using SmartProcessor;
using Xunit;

namespace SmartSuite.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void StringsAndImagesAreLookedUpByKey()
        {
            ASmartProcessorObjects.InitialiseResources();
            Assert.Equal("Compra limitada a 5 títulos", string.Format(ASmartProcessorObjects.GetString("Compra_limitada_a_0_bilhetes"), 5));
            Assert.IsAssignableFrom<Image>(ASmartProcessorObjects.GetImage("ticket192"));
        }
    }
}
