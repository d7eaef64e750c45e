/*
 * Runs the EMS REST calls of TalretecSentinelCertification against a local EmsStandIn server that
 * answers every request with 401 and a JSON error body. Each test checks how one call reports that
 * refusal: by throwing, or by returning an empty string, zero or false. xUnit builds a new
 * instance for each test, so each test gets its own server and its own EmsUrl redirect, and
 * Dispose undoes both.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using EmsServer;
using Xunit;

namespace Talretec.Tests
{
    /// <summary>
    /// EMS 대체 서버에 대한 EMS REST API 호출 테스트
    /// </summary>
    public class EmsApiTests : IDisposable
    {
        private const string ProductKey = "PRODUCT-KEY";

        private readonly HttpListener server;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the address before
        /// the constructor overwrites it.
        /// </summary>
        private readonly string savedEmsUrl = TalretecSentinelCertification.EmsUrl;

        public EmsApiTests()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read and then
            // released so the server can listen on it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            server = EmsStandIn.Start($"http://127.0.0.1:{port}/");
            TalretecSentinelCertification.EmsUrl = $"http://127.0.0.1:{port}/ems/api/v5";
        }

        public void Dispose()
        {
            TalretecSentinelCertification.EmsUrl = savedEmsUrl;
            server.Close();
        }

        [Fact]
        public void RemainingActivationCountIsZeroWhenRefused()
        {
            Assert.Equal(0, TalretecSentinelCertification.RemainingActivationCount(ProductKey));
        }

        [Fact]
        public async Task RegisterLicenseIsRefused()
        {
            HttpRequestException error = Assert.Throws<HttpRequestException>(
                () => TalretecSentinelCertification.RegisterLicense(ProductKey, "*1LOCKCODE", 8196));
            Assert.Contains("Unauthorized", error.Message);
            // The server builds this text from Basic credentials of the form pkId:KEY, so it
            // appears only if the call sent the product key that way and put the response body
            // into the exception message.
            Assert.Contains($"Product key {ProductKey} is not authorized.", error.Message);

            // The async variant reports the same refusal by returning an empty string instead of
            // throwing.
            Assert.Equal("", await TalretecSentinelCertification.RegisterLicenseAsync(ProductKey, "*1LOCKCODE", 8196));
        }

        [Fact]
        public async Task CreatePermissionTicketIsRefused()
        {
            Assert.Throws<HttpRequestException>(
                () => TalretecSentinelCertification.CreatePermissionTicketAPI(ProductKey, "ACTIVATION-ID"));
            await Assert.ThrowsAsync<HttpRequestException>(
                () => TalretecSentinelCertification.CreatePermissionTicketAPIAsync(ProductKey, "ACTIVATION-ID"));
        }

        [Fact]
        public void RevocationTicketIsRefused()
        {
            Assert.False(TalretecSentinelCertification.RevocationTicketAPI(ProductKey, "ACTIVATION-ID", "REVOCATION-TICKET"));
        }
    }
}
