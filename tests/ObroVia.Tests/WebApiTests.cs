/*
 * Tests the BDKapp web API over a WebDAV share that the sandbox builds. One test runs it end to
 * end over HTTP on localhost with Basic authentication, and two call the controller directly.
 * Every test points the static WebDAV directory of the configuration manager at a new folder
 * through LocalShare, so the tests share that static state. The two tests that turn on local mode
 * switch it off again in a finally block. One test also reads the licence_connection table through
 * the ConBDKappBDD connection string to check that a call recorded the time of the connection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Npgsql;
using ObroVia.Controllers;
using ObroVia.Tools.Configuration;
using Xunit;

namespace ObroVia.Tests
{
    public class WebApiTests
    {
        /// <summary>The WebDAV folder of the local mode: its Exports, Orders and PDF_Bilan, with no licence level.</summary>
        private static string LocalShare()
        {
            var share = Sandbox.NewFolder();
            Sandbox.ServerTree(share, "");
            // Controllers created after this call resolve their paths under the new folder, and
            // nothing in these tests resets the setting afterwards.
            WSBDKappConfigurationManager.Instance.DirectoryWebDav = share;
            return share;
        }

        private static DateTime? LastConnection(string licence)
        {
            using (var connection = new NpgsqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["ConBDKappBDD"].ConnectionString))
            using (var command = new NpgsqlCommand("SELECT last_connection_date FROM licence_connection WHERE licence = @licence", connection))
            {
                command.Parameters.AddWithValue("licence", licence);
                connection.Open();
                return (DateTime?)command.ExecuteScalar();
            }
        }

        [Fact]
        public async Task WsLocal_AnswersEachActionOnLocalhost_ForTheBasicPairOnly()
        {
            var licence = "LIC" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (new Sandbox(licence))
            {
                var share = LocalShare();
                File.WriteAllText(Path.Combine(share, "Exports", "20261201_export.txt"), "e");
                File.WriteAllText(Path.Combine(share, "Orders", "20261201_order.txt"), "o");
                CalravanConfigurationManager.WsLocal = true;
                CalravanConfigurationManager.PortLocal = Sandbox.FreePort();
                try
                {
                    await Sandbox.RunManager(Sandbox.NewFolder(), async () =>
                    {
                        var client = new HttpClient { BaseAddress = new Uri("http://localhost:" + CalravanConfigurationManager.PortLocal + "/api/BDKapp/") };
                        // The first request sends no header and the second sends the right login
                        // with the password "x". Both must get 401, so only the exact
                        // Const.LoginWS and Const.PasswordWS pair is let through.
                        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("Help")).StatusCode);
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Const.LoginWS + ":x")));
                        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("Help")).StatusCode);
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Const.LoginWS + ":" + Const.PasswordWS)));

                        Assert.Equal("\"Api de communication entre Vega et BDKapp\"", await client.GetStringAsync("Help"));
                        Assert.Equal("[\"20261201_export.txt\"]", await client.GetStringAsync(licence + "/exports"));
                        Assert.Equal("[\"20261201_order.txt\"]", await client.GetStringAsync(licence + "/orders"));
                        // Acknowledging an order answers true and deletes that file from the
                        // Orders folder.
                        Assert.Equal("true", await client.GetStringAsync(licence + "/AcknowledgeOrder/20261201_order.txt"));
                        Assert.False(File.Exists(Path.Combine(share, "Orders", "20261201_order.txt")));
                        Assert.True(LastConnection(licence) > DateTime.Now.AddMinutes(-1));
                        Assert.Contains("\"VersionBdKappData\":\"1\"", await client.GetStringAsync("Version"));

                        // The form carries the licence as a Licence field and the PDF as a file
                        // part, and the server stores the file under PDF_Bilan with its posted
                        // file name.
                        var upload = new MultipartFormDataContent { { new StringContent(licence), "Licence" }, { new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF")), "file", "bilan.pdf" } };
                        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("", upload)).StatusCode);
                        Assert.Equal("%PDF", File.ReadAllText(Path.Combine(share, "PDF_Bilan", "bilan.pdf")));
                    });
                }
                finally
                {
                    // This runs even when an assertion fails, so later tests still find local mode
                    // switched off.
                    CalravanConfigurationManager.WsLocal = false;
                }
            }
        }

        [Fact]
        public void DateLists_KeepOnlyFilesDatedAfterTheGivenDate()
        {
            CalravanConfigurationManager.WsLocal = true;
            try
            {
                var share = LocalShare();
                foreach (var name in new[] { "20261201_a.txt", "20261205_b.txt", "20261210_c.txt" })
                {
                    // Index 9 is the character just after "YYYYMMDD_", so the orders hold "a", "b"
                    // and "c" while the exports stay empty.
                    File.WriteAllText(Path.Combine(share, "Orders", name), name.Substring(9, 1));
                    File.WriteAllText(Path.Combine(share, "Exports", name), "");
                }
                var controller = new BDKappController();

                // The comparison is strict: with the date 20261205, the file 20261205_b is dropped
                // and only the 20261210 file is kept.
                Assert.Equal(new[] { "20261210_c.txt" }, controller.ListOrdersByDate("LIC", "20261205"));
                Assert.Equal(2, controller.ListExportsByDate("LIC", "20261201").Count);
                // With the date 20261201, only b and c come after it, and their contents are
                // joined in name order into "bc".
                Assert.Equal("bc", controller.GetAllOrdersByDate("LIC", "20261201"));
            }
            finally
            {
                CalravanConfigurationManager.WsLocal = false;
            }
        }

        [Fact]
        public async Task Acknowledge_Lists_AndUploads_RefuseBlankOrEscapingNames()
        {
            var share = LocalShare();
            File.WriteAllText(Path.Combine(share, "secret.txt"), "");
            File.WriteAllText(Path.Combine(share, "Orders", "20261210_other.txt"), "other");
            // Request and Configuration are set so that the controller can build
            // HttpResponseMessage results without a running server.
            var controller = new BDKappController { Request = new HttpRequestMessage(), Configuration = new HttpConfiguration() };

            Assert.Equal(HttpStatusCode.BadRequest, controller.AcknowledgeOrder("LIC", " ").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, controller.AcknowledgeOrder("..", "x").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, controller.AcknowledgeExport("LIC", "../../secret.txt").StatusCode);
            Assert.True(File.Exists(Path.Combine(share, "secret.txt")));

            // With the WebDAV folder one level down, a licence of ".." would name the share itself.
            WSBDKappConfigurationManager.Instance.DirectoryWebDav = Directory.CreateDirectory(Path.Combine(share, "web")).FullName;
            // The listing methods signal a bad licence by throwing HttpResponseException, where
            // the acknowledge methods return the response instead.
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<HttpResponseException>(() => controller.GetAllOrdersByDate("..", "2026")).Response.StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Assert.Throws<HttpResponseException>(() => controller.ListOrders("..")).Response.StatusCode);
            foreach (var upload in new Func<Task<HttpResponseMessage>>[] { controller.UploadFile, controller.UploadMaintenance })
            {
                controller.Request.Content = new MultipartFormDataContent { { new StringContent(upload == controller.UploadFile ? "../escaped" : "../../escaped"), "Licence" }, { new ByteArrayContent(Encoding.ASCII.GetBytes("%PDF")), "file", "escaped.pdf" } };
                Assert.Equal(HttpStatusCode.BadRequest, (await upload()).StatusCode);
            }
            Assert.False(Directory.Exists(Path.Combine(share, "escaped")));
        }
    }
}
