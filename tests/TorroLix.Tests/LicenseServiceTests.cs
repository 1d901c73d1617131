/*
 * Tests LicenseService's four licence calls against a LicenseServer on a loopback port, and its
 * network-error result when nothing listens there. The static constructor sets
 * TORROLIX_LICENSE_URL before any test touches LicenseService, and each test's constructor
 * confirms that address was taken up.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TorroLix.Stubs;
using Xunit;

namespace TorroLix.Tests
{
    /// <summary>
    /// LicenseService reads its address once, so this class points it at a free loopback port
    /// before first use; each test starts the licence-server stand-in there, or leaves it empty.
    /// </summary>
    public class LicenseServiceTests
    {
        private static readonly int Port = PortBebas();
        private static readonly string Alamat = "http://127.0.0.1:" + Port;

        static LicenseServiceTests()
        {
            Environment.SetEnvironmentVariable("TORROLIX_LICENSE_URL", Alamat);
        }

        public LicenseServiceTests()
        {
            // Fails every test if LicenseService picked up another address.
            Assert.Equal(Alamat, LicenseService.BaseUrl);
        }

        private static int PortBebas()
        {
            // Port 0 lets the OS pick an unused port; stopping the listener frees it for
            // LicenseServer to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Theory]
        [InlineData("cek", "Kode lisensi ABC-123 tidak terdaftar.")]
        [InlineData("aktivasi", "Aktivasi ditolak: kode lisensi ABC-123 tidak terdaftar.")]
        [InlineData("coba", "Masa coba untuk Kode PC PC-1 ditolak.")]
        [InlineData("lepas", "Lepas lisensi ditolak: kode lisensi ABC-123 tidak aktif di Kode PC PC-1.")]
        public async Task PanggilanLisensiDitolakServerPengganti(string panggilan, string galat)
        {
            LicenseResult r;
            // The awaited call finishes before the server is disposed at the end of the block.
            using (new LicenseServer(Port))
            {
                switch (panggilan)
                {
                    case "cek": r = await LicenseService.CheckAsync("ABC-123", "PC-1"); break;
                    case "aktivasi": r = await LicenseService.ActivateAsync("ABC-123", "PC-1"); break;
                    case "coba": r = await LicenseService.TrialAsync("PC-1"); break;
                    // The default branch handles "lepas" and leaves r assigned on every path.
                    default: r = await LicenseService.ReleaseAsync("ABC-123", "PC-1"); break;
                }
            }

            Assert.False(r.Ok);
            // False here means the server answered, as opposed to being unreachable.
            Assert.False(r.IsNetworkError);
            Assert.Equal("DITOLAK", r.Status);
            Assert.Equal(galat, r.Error);
        }

        [Fact]
        public async Task TanpaServerJadiGalatJaringan()
        {
            // No LicenseServer is started, so the connection to Port fails.
            LicenseResult r = await LicenseService.CheckAsync("ABC-123", "PC-1");

            Assert.False(r.Ok);
            Assert.True(r.IsNetworkError);
            Assert.StartsWith("Tidak bisa menghubungi server lisensi", r.Error);
        }
    }
}
