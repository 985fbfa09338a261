/*
 * Checks that an entered key leaves the key unlicensed without calling onLicensed. It also checks
 * that ignoreLicense licenses it and calls onLicensed only once, even when repeated.
 */
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void EnteredKeyStaysRefusedAndOnlyChangesAreRaised()
        {
            using (LicenseKey key = new LicenseKey(typeof(LicenseKey).Assembly, 1))
            {
                int raised = 0;
                key.onLicensed = () => raised++;
                key.setID("SOLNOTEC_SDK_Sun_License");
                key.Changed("0123-4567-89AB-CDEF");
                Assert.False(key.isLicensed);
                Assert.Equal(0, raised);

                key.ignoreLicense();
                Assert.True(key.isLicensed);
                key.ignoreLicense();
                // The pause gives any late second onLicensed call time to arrive before the count
                // is checked.
                System.Threading.Thread.Sleep(1500);
                Assert.True(key.isLicensed);
                Assert.Equal(1, raised);
            }
        }
    }
}
