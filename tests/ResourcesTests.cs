using SmartResources;
using Xunit;

namespace SmartSuite.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void ManagerIsCreated()
        {
            ASmartResources.InitialiseResources();
            Assert.NotNull(ASmartResources.rmSmartResources);
        }
    }
}
