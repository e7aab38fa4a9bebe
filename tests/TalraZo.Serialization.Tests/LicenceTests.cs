/*
 * Checks that constructing a BinaryFormatter after clearing its static initialized flag throws a
 * LicenseException mentioning "licence"; the "Global state" collection keeps these tests from
 * running alongside other collections.
 */
using System.ComponentModel;
using TalraZo.System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace TalraZo.Serialization.Tests
{
    [CollectionDefinition("Global state", DisableParallelization = true)]
    public class LicenceCollection { }

    [Collection("Global state")]
    public class LicenceTests
    {
        [Fact]
        public void WithoutALicenceTheFormatterIsRefused()
        {
            BinaryFormatter.initialized = false;
            try
            {
                LicenseException refused = Assert.Throws<LicenseException>(() => new BinaryFormatter());
                Assert.Contains("licence", refused.Message);
            }
            finally
            {
                // Rebuilds the type tables so later tests can construct formatters again.
                BinaryFormatter.InitializeTypeTables();
            }
        }
    }
}
