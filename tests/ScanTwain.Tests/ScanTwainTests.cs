/*
 * Runs the scanning program two ways: in this process, by clicking Form1's scan button and reading
 * the caption of the box it opens, and as a separate Mono process given a jallelin-scan link, with
 * HTTPS sent through a Python script on a local port. Each test gets its own temp folder holding a
 * 120 by 80 PNG page that the WIA stub serves.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WinScan.Tests
{
    public class ScanTwainTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid per test instance keeps runs apart, and Dispose removes the whole folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ScanTwainTests", Guid.NewGuid().ToString("N"));
        private readonly string page;

        public ScanTwainTests()
        {
            Directory.CreateDirectory(folder);
            page = Path.Combine(folder, "page.png");
            using (Bitmap bitmap = new Bitmap(120, 80))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                graphics.FillRectangle(Brushes.Navy, 10, 10, 60, 30);
                bitmap.Save(page, ImageFormat.Png);
            }
            // On Mono, LocalApplicationData follows XDG_DATA_HOME, so in-process scans land under
            // folder/data, which the first two tests inspect.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ScanDocumentSavesThePageAsJpeg()
        {
            Environment.SetEnvironmentVariable("WIA_SCANNER_PAGE", page);

            Assert.Equal("JalleLin Scanner", ClickScanDocument());
            string scans = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalleLin", "Scans");
            AssertJpegOfPageSize(Directory.GetFiles(scans, "JalleLinScan_*.jpg").Single());
        }

        [Fact]
        public void ScanDocumentWithNoScannerShowsScannerError()
        {
            // Removing the variable makes the stub's File.Exists check fail, so selecting a device
            // throws.
            Environment.SetEnvironmentVariable("WIA_SCANNER_PAGE", null);

            Assert.Equal("Scanner Error", ClickScanDocument());
            Assert.False(Directory.Exists(Path.Combine(folder, "data", "JalleLin")));
        }

        [Fact]
        public void LinkScanUploadsThePage()
        {
            string uploads = Path.Combine(folder, "uploads");
            RunLink("url=https%3A%2F%2Fuploads.example%2FAdd-Ins%2FHandler1.ashx&token=T", uploads, TimeSpan.FromSeconds(60));

            AssertJpegOfPageSize(Directory.GetFiles(uploads, "JalleLinScan_*.jpg").Single());
        }

        [Theory]
        [InlineData("url=https%3A%2F%2Fother.example%2FAdd-Ins%2FHandler1.ashx&token=T")]
        [InlineData("url=https%3A%2F%2Fuploads.example%2FAdd-Ins%2FHandler1.ashx")]
        public void LinkToUnapprovedServerOrWithoutTokenUploadsNothing(string query)
        {
            string uploads = Path.Combine(folder, "uploads");
            // When nothing arrives, the whole wait runs out, hence 8 seconds instead of 60.
            string serverLog = RunLink(query, uploads, TimeSpan.FromSeconds(8));

            Assert.Empty(Directory.GetFiles(uploads));
            // No CONNECT in the log means the program never asked the proxy for a tunnel.
            Assert.DoesNotContain("CONNECT", serverLog);
        }

        /// <summary>
        /// PerformClick runs the handler synchronously. A modal box shown there pumps messages, so
        /// the timer ticks, records its caption and closes it, letting the click return.
        /// </summary>
        private static string ClickScanDocument()
        {
            string caption = null;
            using (Form1 form = new Form1())
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                    if (box == null)
                        return;
                    timer.Stop();
                    caption = box.Text;
                    box.Close();
                };
                form.Show();
                timer.Start();
                ((Button)form.Controls["buttonScan"]).PerformClick();
            }
            return caption;
        }

        // Starts the upload stand-in (token T) and the program with a link of that query, waits until a scan arrives or the time is up,
        // ends both and returns what the stand-in logged.
        private string RunLink(string query, string uploads, TimeSpan wait)
        {
            // Binding port 0 lets the OS pick a free port, which is released again for the script
            // to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Start gives both processes the same environment, so the script sees the port only as
            // https_proxy.
            Process server = Start("python3", "\"" + Path.Combine(bin, "handler1_server.py") + "\" T \"" + uploads + "\"", port);
            Process program = null;
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                // Waits up to 30 seconds for the script to accept connections before the program's
                // first request can go out.
                while (!Listening(port) && clock.Elapsed < TimeSpan.FromSeconds(30))
                    Thread.Sleep(200);
                program = Start("mono", "\"" + Path.Combine(bin, "ScanTwain.exe") + "\" \"jallelin-scan://scan?" + query + "\"", port);
                clock.Restart();
                while (!Directory.EnumerateFiles(uploads).Any() && clock.Elapsed < wait)
                    Thread.Sleep(200);
            }
            finally
            {
                program?.Kill();
                server.Kill();
            }
            return server.StandardError.ReadToEnd();
        }

        private Process Start(string file, string arguments, int port)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true };
            start.EnvironmentVariables["https_proxy"] = "http://127.0.0.1:" + port;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
            start.EnvironmentVariables["WIA_SCANNER_PAGE"] = page;
            return Process.Start(start);
        }

        /// <summary>
        /// Succeeds only when something accepts on the port; a refused connection throws
        /// SocketException.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void AssertJpegOfPageSize(string fileName)
        {
            using (Image scan = Image.FromFile(fileName))
            {
                Assert.Equal(ImageFormat.Jpeg, scan.RawFormat);
                Assert.Equal(new Size(120, 80), scan.Size);
            }
        }
    }
}
