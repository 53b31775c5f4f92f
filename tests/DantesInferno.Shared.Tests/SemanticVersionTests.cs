/*
 * Checks how SemanticVersion parses, orders and prints version strings.
 */
using Xunit;

namespace DantesInferno.Tests
{
    public class SemanticVersionTests
    {
        [Fact]
        public void OrdersReleasesAndPreReleases()
        {
            // A leading "v" and missing trailing zero parts do not change the value.
            Assert.Equal(0, SemanticVersion.Parse("v1.2.0").CompareTo(SemanticVersion.Parse("1.2")));
            // Parts compare as numbers, so 10 beats 9 whatever follows.
            Assert.True(SemanticVersion.Parse("1.10") > SemanticVersion.Parse("1.9.9.9"));
            Assert.True(SemanticVersion.Parse("2.0.0-beta") < SemanticVersion.Parse("2.0.0"));
            // Numeric identifiers compare as numbers: 2 < 10.
            Assert.True(SemanticVersion.Parse("2.0.0-rc.2") < SemanticVersion.Parse("2.0.0-rc.10"));
            Assert.True(SemanticVersion.Parse("2.0.0-rc") < SemanticVersion.Parse("2.0.0-rc.1"));
        }

        [Fact]
        public void ToStringDropsTrailingZeroParts()
        {
            Assert.Equal("1.0", SemanticVersion.Parse("v1.0.0").ToString());
            // The pre-release is printed in lowercase, while the fourth part and the build
            // metadata are kept.
            Assert.Equal("1.2.3.4-beta.1+build.5", SemanticVersion.Parse("1.2.3.4-Beta.1+build.5").ToString());
        }
    }
}
