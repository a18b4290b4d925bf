/*
 * Checks that a purchase sent to a loopback port with no server behind it comes back as an error
 * and with no polling set up.
 */
using Xunit;

namespace WelraRix.Eftpos.SmartConnect.Tests
{
    public class ApiTests
    {
        [Fact]
        public void ARefusedConnectionIsAnErrorBeforePolling()
        {
            SmartConnectApi api = new SmartConnectApi($"http://127.0.0.1:{Till.FreePort()}/", "Till1", "POS01", 3);

            SmartConnectResponse.RootObject response = api.Purchase(10, 0);

            Assert.True(response.HasError);
            Assert.False(response.IsPolling);
        }
    }
}
