using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SytaFen.SsmsExtension.Productivity;
using Xunit;

namespace SytaFen.SsmsExtension.Tests
{
    /// <summary>Job 20: the environment label the editor banner shows for the active server and database.</summary>
    public sealed class EnvironmentBannerJobTests
    {
        [Fact]
        public void LabelFollowsTheExactServerAndDatabaseMapping()
        {
            var profile = new ProductivityProfile
            {
                Environments = new List<EnvironmentLabel> { new EnvironmentLabel { Server = "Srv1", Database = "Sales", Label = "PROD" } }
            };
            // The runtime loads its profile from a DPAPI-protected file (Windows only); set the loaded copy directly.
            var current = typeof(ProductivityRuntime).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);
            // The round trip through Encode and Decode gives the runtime a profile in the form
            // Decode produces.
            current.SetValue(null, ProductivityProfileStore.Decode(ProductivityProfileStore.Encode(profile)));
            try
            {
                // Server and database names match case-insensitively but must be whole names:
                // "Salesdb" does not match "Sales". Null names give no label.
                Assert.Equal("PROD", ProductivityRuntime.EnvironmentFor("SRV1", "sales"));
                Assert.Null(ProductivityRuntime.EnvironmentFor("Srv1", "Salesdb"));
                Assert.Null(ProductivityRuntime.EnvironmentFor(null, null));
            }
            finally
            {
                // The static field is reset so that later tests do not see this profile.
                current.SetValue(null, null);
            }
            profile.Environments[0].Label = "STAGE";
            // Encode throws for a label of "STAGE", where "PROD" was accepted.
            Assert.Throws<InvalidDataException>(() => ProductivityProfileStore.Encode(profile));
        }
    }
}
