using Quatetec.Util;
using Xunit;

namespace Quatetec.Tests
{
    public class UtilTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.Equal(5, TxtBase.TryParseInt32("5", 0));
        }
    }
}
