/*
 * Runs LocalSmoke's offline self-test in the harness and expects zero.
 */
using Xunit;
using static LinkShell.Windows.Tests.Harness;

namespace LinkShell.Windows.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void OfflineSelfTestPasses() => Run(() => Assert.Equal(0, LocalSmoke.Run()));
    }
}
