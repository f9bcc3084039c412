/*
 * Runs the launcher end to end and checks its downloads, its progress display and how it unpacks.
 * Most tests copy the test build into a fresh app folder and start it under mono, with TMPDIR
 * pointed at a sibling tmp folder. Each of those tests serves it a zip built in memory from a
 * local HttpListener. Serve counts every request in _requests, and the tests read that count to
 * see whether and how often the launcher downloaded. Two tests run the program's entry point
 * inside the test process on an STA thread and inspect its open forms. Dispose closes the shared
 * listener and removes the whole temporary tree.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ionic.Zip;
using Xunit;

namespace EstateCard.Launcher.Tests
{
    // One class, so that the tests run one at a time: the waiting test starts a process of the launcher's name.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance, and xUnit makes one instance per test, so no two tests
        /// share a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
        private readonly string _app;
        private readonly string _tmp;
        /// <summary>
        /// Serve adds a prefix and starts this listener, and each test here calls Serve at most
        /// once.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// The server thread writes this through Interlocked.Increment, and the test thread reads
        /// it.
        /// </summary>
        private int _requests;

        public JobTests()
        {
            _app = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
            _tmp = Directory.CreateDirectory(Path.Combine(_dir, "tmp")).FullName;
        }

        public void Dispose()
        {
            _listener.Close();
            // The recursive delete also removes whatever the launcher unpacked into app or left in
            // tmp.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void WithoutArgumentClosesAtOnceWithoutWindow()
        {
            // With a null url the arguments are just "Launcher.exe ". Removing DISPLAY checks that
            // the launcher ends without opening a window.
            var updater = Start(null, withDisplay: false);
            Assert.True(updater.WaitForExit(30000));
            Assert.Equal(0, updater.ExitCode);
        }

        [Fact]
        public void MalformedAddressIsRefusedBeforeAnyDownload()
        {
            // The address lacks the colon after http, and the constructor is expected to throw
            // before any request.
            Assert.Throws<UriFormatException>(() => new Updater("http//127.0.0.1/update.zip"));
        }

        [Fact]
        public void WaitsUntilTheLauncherHasEnded()
        {
            // The copy of sleep carries the launcher's process name, so the updater sees a running
            // launcher.
            var fakeLauncher = Path.Combine(_dir, "EstateCardUpd");
            File.Copy("/bin/sleep", fakeLauncher);
            using (var launcher = Process.Start(fakeLauncher, "60"))
            {
                var updater = Start(Serve(Zip("readme.txt", "new")));
                // Five seconds without a request show that the updater waits instead of
                // downloading.
                Thread.Sleep(5000);
                Assert.Equal(0, _requests);
                launcher.Kill();
                launcher.WaitForExit();
                Assert.True(updater.WaitForExit(60000));
                // Exactly one request after the kill shows that the download starts only once the
                // fake launcher is gone.
                Assert.Equal(1, _requests);
            }
        }

        [Fact]
        public void BarAndLabelFollowTheDownload()
        {
            // An empty archive, since the program runs in this process and would unpack into the tests' own folder.
            var halfway = new ManualResetEvent(false);
            // The server stops after half the body until halfway is set, which holds the form at
            // 50 for the check.
            var url = Serve(Zip(), halfway);
            // Invoking the entry point here puts the forms in this process's
            // Application.OpenForms. The thread is STA because Windows Forms needs it.
            var run = new Thread(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { url } }));
            run.SetApartmentState(ApartmentState.STA);
            run.Start();
            // Expects bar value 50 and label "50 %", joined with a space by ShownProgress.
            Assert.True(SpinWait.SpinUntil(() => ShownProgress() == "50 50 %", 30000));
            halfway.Set();
            Assert.True(run.Join(30000));
        }

        [Fact]
        public void UnpacksOverItsOwnFolderAndCloses()
        {
            File.WriteAllText(Path.Combine(_app, "readme.txt"), "old");
            // A nested folder and Cyrillic names check that paths and UTF-8 text survive
            // unpacking.
            var updater = Start(Serve(Zip("readme.txt", "new", "sub/a.txt", "a", "папка/файл.txt", "я")));
            Assert.True(updater.WaitForExit(60000));
            Assert.Equal(0, updater.ExitCode);
            Assert.Equal("new", File.ReadAllText(Path.Combine(_app, "readme.txt")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(_app, "sub", "a.txt")));
            Assert.Equal("я", File.ReadAllText(Path.Combine(_app, "папка", "файл.txt")));
            // The archive downloaded into TMPDIR is expected to be gone after unpacking.
            Assert.Empty(Directory.GetFiles(_tmp));
        }

        [Fact]
        public void ArchiveWithEntryOutsideIsRefusedWholeAndRetried()
        {
            // Unpacked as given, "../x" would land in _dir, outside the app folder.
            var updater = Start(Serve(Zip("ok.txt", "ok", "../x", "evil")));
            Assert.True(updater.WaitForExit(60000));
            // Expects four requests in all: the first download and its retries.
            Assert.Equal(4, _requests);
            // Since ok.txt is absent, the whole archive was refused and not only the bad entry.
            Assert.False(File.Exists(Path.Combine(_app, "ok.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "x")));
        }

        [Fact]
        public async Task FailedDownloadReachesCompletedWithItsError()
        {
            // A null body makes the server answer every request with 404.
            var updater = new Updater(Serve(null));
            var completed = new TaskCompletionSource<AsyncCompletedEventArgs>();
            // SetResult throws if it is called twice, so a second Completed would fail the test.
            updater.Completed += (sender, e) => completed.SetResult(e);
            updater.DownloadUpdateFile();
            // WhenAny with a 30-second delay acts as a timeout without throwing.
            Assert.Same(completed.Task, await Task.WhenAny(completed.Task, Task.Delay(30000)));
            // Removes the file named by DownloadedUpdateFile, because Dispose only clears _dir.
            File.Delete(updater.DownloadedUpdateFile);
            Assert.Contains("404", (await completed.Task).Error.Message);
        }

        [Fact]
        public void FailedDownloadOfARetryIsShownAndClosed()
        {
            // The refused archive writes nothing into the tests' folder; the retry's download gets a 404.
            // A domain of its own: under Mono, a domain's forms send their calls to the thread that made the first form there, and the progress test runs in this one.
            var url = Serve(Zip("../x", "evil"), times: 1);
            // The same setup information lets the new domain find the launcher and test
            // assemblies.
            var domain = AppDomain.CreateDomain("retry", null, AppDomain.CurrentDomain.SetupInformation);
            var run = new Thread(() => domain.ExecuteAssembly(typeof(Program).Assembly.Location, new[] { url })) { IsBackground = true };
            run.SetApartmentState(ApartmentState.STA);
            run.Start();
            // DoCallBack runs CloseErrorBox in the new domain, where that domain's OpenForms live.
            domain.DoCallBack(CloseErrorBox);
            Assert.True(run.Join(30000));
            // Program.Updater is read inside the domain, so it is that domain's static instance.
            domain.DoCallBack(() => File.Delete(Program.Updater.DownloadedUpdateFile));
            // Two requests: the refused archive and the retry that failed.
            Assert.Equal(2, _requests);
        }

        private Process Start(string url, bool withDisplay = true)
        {
            // Copies every file of the test output, launcher and libraries included, so
            // Launcher.exe runs from _app and unpacks over it.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(_app, Path.GetFileName(file)));
            // UseShellExecute must be false for EnvironmentVariables to take effect.
            var info = new ProcessStartInfo("mono", "Launcher.exe " + url) { WorkingDirectory = _app, UseShellExecute = false };
            // TMPDIR sends the launcher's temporary download into _tmp, which the unpack test
            // checks is empty afterwards.
            info.EnvironmentVariables["TMPDIR"] = _tmp;
            if (!withDisplay)
                info.EnvironmentVariables.Remove("DISPLAY");
            return Process.Start(info);
        }

        // Serves body to the first times requests, 404 after them or when it is null; with halfway, stops after half of it until that is set.
        private string Serve(byte[] body, WaitHandle halfway = null, int times = int.MaxValue)
        {
            // Port 0 lets the system pick a free port, and the probe is stopped at once so that
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(url);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    // The count rises before the check, so 404 answers count too. With times 1,
                    // the second request is number 2 > 1 and gets 404.
                    if (Interlocked.Increment(ref _requests) > times || body == null)
                        context.Response.StatusCode = 404;
                    else
                    {
                        // The full length is announced first, so the client can compute a
                        // percentage while only half has arrived.
                        context.Response.ContentLength64 = body.Length;
                        // A 100-byte body goes out as 50 bytes and then 50. A 101-byte body goes
                        // out as 50 and then 51.
                        context.Response.OutputStream.Write(body, 0, body.Length / 2);
                        // Flush pushes the first half out before the wait.
                        context.Response.OutputStream.Flush();
                        if (halfway != null)
                            halfway.WaitOne();
                        context.Response.OutputStream.Write(body, body.Length / 2, body.Length - body.Length / 2);
                    }
                    // Close ends the response, including 404 answers that have no body.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // The path is not checked, so any path under the prefix gets the same answer.
            return url + "update.zip";
        }

        private static byte[] Zip(params string[] namesAndTexts)
        {
            // Every entry name is stored in the alternate encoding, while the contents are UTF-8
            // text.
            using (var zip = new ZipFile { AlternateEncoding = Encoding.GetEncoding(866), AlternateEncodingUsage = ZipOption.Always })
            using (var stream = new MemoryStream())
            {
                // Arguments come in name and text pairs, and an odd count throws on the last
                // index.
                for (var i = 0; i < namesAndTexts.Length; i += 2)
                    zip.AddEntry(namesAndTexts[i], namesAndTexts[i + 1], Encoding.UTF8);
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        private static void CloseErrorBox()
        {
            // The count is two once the error box has joined the progress form, and the box is
            // then read at index 1.
            Assert.True(SpinWait.SpinUntil(() => Application.OpenForms.Count == 2, 30000));
            var error = Application.OpenForms[1];
            Assert.Equal("Ошибка", error.Text);
            // Close goes through Invoke so that it runs on the thread that owns the box.
            error.Invoke(new Action(error.Close));
        }

        private static string ShownProgress()
        {
            try
            {
                // Index 0 throws while no form is open, and the catch turns that into null so
                // SpinUntil keeps polling.
                var form = Application.OpenForms[0];
                // Invoke reads the controls on the form's own thread.
                return (string)form.Invoke(new Func<string>(() =>
                    ((ProgressBar)form.Controls["pgbProgress"]).Value + " " + form.Controls["lblProgress"].Text));
            }
            catch (Exception)
            {
                return null; // the form is not open yet
            }
        }
    }
}
