/*
 * Tests the shared utilities: error logging, registry settings, downloading the update installer
 * and rejecting an unsigned manifest. Download stands up a small HTTP server on loopback that
 * answers two requests through a callback, points Utils.Update.LastUpdateData at it and waits up
 * to thirty seconds for the done report. The download tests vary the size headers and the body to
 * check three outcomes: progress reaches 1 with an exact copy, an unsized chunked body still
 * completes, and a body shorter than the HEAD's size ends below 1 with no path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Intel.DS.CameraCalibrator.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void LogErrorAppendsTheErrorWithTheLibraryVersions()
        {
            // The same path that LogError builds.
            string errorLog = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Intel\RealSense\CameraCalibrator" + @"\Errors.log";
            // A fresh GUID makes the description unique, so the test can tell its own entry from
            // entries left by earlier runs.
            string description = "test description " + Guid.NewGuid();

            Utils.LogError("DS_INVALID_CALL", description);

            string entry = File.ReadAllText(errorLog);
            // The log keeps growing across runs, so only the text from the last "Timestamp: "
            // onward is checked, which is the entry just written.
            entry = entry.Substring(entry.LastIndexOf("Timestamp: "));
            // Each field is expected on its own line, hence the NewLine appended to every expected
            // value.
            Assert.Contains("DSAPI Version: " + CameraCalibratorDLL.dsGetApiVersionString() + Environment.NewLine, entry);
            Assert.Contains("DS Firmware Version: " + CameraCalibratorDLL.dsGetFirmwareVersionString() + Environment.NewLine, entry);
            Assert.Contains("Error Code: DS_INVALID_CALL" + Environment.NewLine, entry);
            Assert.Contains("Error Description: " + description + Environment.NewLine, entry);
        }

        [Fact]
        public void RegistryKeepsSettingsAcrossRuns()
        {
            // Current UTC ticks differ from run to run, so a value stored by an earlier run cannot
            // make the test pass.
            long ticks = DateTime.UtcNow.Ticks;

            Utils.Registry.SetString(Utils.Registry.KEY_ACCEPTED_EULA, "1.2.3");
            Utils.Registry.SetLong(Utils.Registry.KEY_LAST_CALIBRATION, ticks);

            Assert.Equal("1.2.3", Utils.Registry.GetString(Utils.Registry.KEY_ACCEPTED_EULA));
            Assert.Equal(ticks, Utils.Registry.GetLong(Utils.Registry.KEY_LAST_CALIBRATION));
            // Keys that were never written read back as null for strings and 0 for longs.
            Assert.Null(Utils.Registry.GetString("NeverWritten"));
            Assert.Equal(0, Utils.Registry.GetLong("NeverWritten"));
        }

        /// <summary>
        /// Serves one HEAD for the size and then one GET for the bytes on a free loopback port,
        /// each answered by respond (whose flag tells a HEAD), and downloads from it. Returns the
        /// progress and path of the report that says done.
        /// </summary>
        private static async Task<Tuple<double, string>> Download(Action<HttpListenerResponse, bool> respond)
        {
            // Binding to port 0 lets the operating system choose a free port; the listener is
            // stopped at once so the HttpListener can listen on that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (var server = new HttpListener())
            using (var cancellation = new CancellationTokenSource())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // The server runs on a thread-pool task because GetContext blocks until a request
                // arrives.
                var serving = Task.Run(() =>
                {
                    for (var request = 0; request < 2; request++)
                    {
                        var context = server.GetContext();
                        respond(context.Response, context.Request.HttpMethod == "HEAD");
                        context.Response.Close();
                    }
                });

                // The download takes its URL from LastUpdateData, so setting it here sends the
                // request to the loopback server.
                Utils.Update.LastUpdateData = new Utils.Update.UpdateData() { url = "http://127.0.0.1:" + port + "/CameraCalibratorSetup.exe" };
                var finished = new TaskCompletionSource<Tuple<double, string>>();
                await Utils.Update.DownloadLatestVersion((progress, done, path) =>
                {
                    if (done)
                    {
                        // TrySetResult keeps only the first done report and ignores any later
                        // ones.
                        finished.TrySetResult(Tuple.Create(progress, path));
                    }
                }, cancellation.Token);

                try
                {
                    // WhenAny returns whichever task finishes first, so the assertion fails unless
                    // the done report arrives before the 30-second delay ends.
                    Assert.Same(finished.Task, await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromSeconds(30))));
                }
                finally
                {
                    // Ends a download that never reported done.
                    cancellation.Cancel();
                }
                // Awaiting the server task rethrows any exception raised while serving.
                await serving;
                return await finished.Task;
            }
        }

        [Fact]
        public async Task DownloadLatestVersionReportsProgressUntilTheFileIsComplete()
        {
            // 8192 bytes cycling through 0 to 255, so any lost or reordered byte shows up in the
            // comparison.
            var content = Enumerable.Range(0, 8192).Select(i => (byte)i).ToArray();

            var result = await Download((response, head) =>
            {
                response.ContentLength64 = content.Length;
                if (!head)
                {
                    response.OutputStream.Write(content, 0, content.Length);
                }
            });
            Assert.Equal(1d, result.Item1);
            Assert.Equal(content, File.ReadAllBytes(result.Item2));

            // With no update data there is nothing to fetch, so the last report must be progress
            // 0, done true and a null path.
            Utils.Update.LastUpdateData = null;
            double nothingProgress = -1;
            bool nothingDone = false;
            string nothingPath = "";
            await Utils.Update.DownloadLatestVersion((progress, done, path) => { nothingProgress = progress; nothingDone = done; nothingPath = path; }, CancellationToken.None);
            Assert.Equal(0d, nothingProgress);
            Assert.True(nothingDone);
            Assert.Null(nothingPath);
        }

        [Fact]
        public async Task DownloadLatestVersionEndsWithoutASizeOrWhenTheFileIsShort()
        {
            var content = Enumerable.Range(0, 8192).Select(i => (byte)i).ToArray();

            // No size from the server: the whole stream is copied, then reported complete.
            var unsized = await Download((response, head) =>
            {
                // Chunked encoding is set only on the GET reply, so that reply carries no
                // Content-Length.
                response.SendChunked = !head;
                if (!head)
                {
                    response.OutputStream.Write(content, 0, content.Length);
                }
            });
            Assert.Equal(1d, unsized.Item1);
            Assert.Equal(content, File.ReadAllBytes(unsized.Item2));

            // The file ends before the size the HEAD gave: a failure, and no file.
            var shortFile = await Download((response, head) =>
            {
                // The HEAD announces 8192 bytes, but the GET declares and sends only 4096, so the
                // download ends short of the announced size.
                response.ContentLength64 = head ? content.Length : content.Length / 2;
                if (!head)
                {
                    response.OutputStream.Write(content, 0, content.Length / 2);
                }
            });
            Assert.True(shortFile.Item1 < 1);
            Assert.Null(shortFile.Item2);
        }

        [Fact]
        public void UpdateManifestThatIsNotASignedMessageIsRejected()
        {
            // Plain JSON bytes with no signature must make VerifyAndDecode return null.
            Assert.Null(Utils.Security.VerifyAndDecode(System.Text.Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\"}")));
        }
    }
}
