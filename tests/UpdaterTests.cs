/*
 * These tests exercise the TeachersUpdater form from outside, reading and calling its private
 * members by reflection and running it in a real message loop. Each test writes a base64 settings
 * file and, when it needs one, starts a Python FTP server over a local folder. It may also start a
 * process with the configured name, then checks files, the process, log text and the progress bar
 * afterwards. RunUpdate presses the form's button and dismisses every message, so one helper
 * covers both the finished and the still-open outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Updater.Tests
{
    // Each test runs in its own working folder, where the form reads Tupdateinfo.urz and writes its logs
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form gives each test class instance its own folder, so parallel or
        /// repeated runs never share settings, logs or downloads.
        /// </summary>
        private readonly string work = Path.Combine(Path.GetTempPath(), "tupdater_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is captured at construction, before the constructor changes the working directory,
        /// so Dispose can put it back before deleting the folder.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// This stays null unless StartServer ran, and Dispose only stops a server that exists.
        /// </summary>
        private Process server;

        public UpdaterTests()
        {
            Directory.CreateDirectory(work);
            // WriteSettings, ReadLogs and the form all use paths relative to this directory.
            Environment.CurrentDirectory = work;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            if (server != null)
            {
                // The server is killed and awaited before the recursive delete, so its process no
                // longer holds the folder it serves.
                server.Kill();
                server.WaitForExit();
            }
            Directory.Delete(work, true);
        }

        private static void WriteSettings(string processName, string ftpAddress, string password)
        {
            string text = string.Join("\n", "Teachers", processName, "", ftpAddress, "teach", password);
            File.WriteAllText("Tupdateinfo.urz", Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
        }

        private static object Field(TeachersUpdater form, string name)
        {
            // GetField returns null for an unknown name, so a renamed field fails here with a
            // NullReferenceException.
            return typeof(TeachersUpdater).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static bool ReadSettings(TeachersUpdater form)
        {
            // The private settings reader takes no arguments, and its bool result says whether the
            // file parsed.
            return (bool)typeof(TeachersUpdater).GetMethod("GetEncryptedPath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        private string ReadLogs()
        {
            // The log contents are only searched with Contains, so the file order from GetFiles
            // does not matter.
            return string.Concat(Directory.GetFiles(work, "UpdaterLog_*.txt").Select(File.ReadAllText));
        }

        private string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(work, name)).FullName;
        }

        // Starts the FTP stand-in over a folder on a free loopback port and returns its address
        private string StartServer(string folder)
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped straight
            // away so the Python server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "ftpserver.py");
            // The server accepts the user teach with the password secret, so settings written with
            // "wrong" fail to log in.
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{script}\" \"{folder}\" {port} teach secret") { UseShellExecute = false });
            // This polls up to 100 times at 100 ms, about ten seconds. If the port never accepts,
            // the address is still returned and the test fails later.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return "ftp://127.0.0.1:" + port + "/";
        }

        // Starts a program named as in the settings, that runs for a minute
        private Process StartProgram()
        {
            string program = Path.Combine(work, "TeacherApp");
            // A copy of sleep named TeacherApp gives a process whose name matches the settings'
            // second line.
            File.Copy("/bin/sleep", program, true);
            return Process.Start(program, "60");
        }

        // Runs the form as the program does, clicks its button for the install folder and answers every message box;
        // true when the updater exits by itself, false when it is still open a second after its last message;
        // fails when it does neither within a minute
        private static bool RunUpdate(TeachersUpdater form, string installFolder)
        {
            // A Windows Forms timer ticks on the UI thread, so it keeps running inside the loops
            // of modal message boxes.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            DateTime end = DateTime.Now.AddMinutes(1);
            int quietTicks = 0;
            bool answered = false;
            bool exited = true;
            bool timedOut = false;
            timer.Tick += (s, e) =>
            {
                // quietTicks counts 200 ms ticks since the last dismissed message, so more than
                // five means about 1.2 seconds with nothing new.
                quietTicks++;
                foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (open != form)
                    {
                        // Any open form other than the updater is taken as a message, and setting
                        // DialogResult closes it.
                        open.DialogResult = DialogResult.OK;
                        answered = true;
                        quietTicks = 0;
                    }
                }
                if (DateTime.Now > end)
                {
                    timedOut = true;
                    form.Close();
                }
                else if (answered && quietTicks > 5)
                {
                    exited = false;
                    form.Close();
                }
            };
            form.Shown += (s, e) =>
            {
                // Resetting here means messages shown while the form loads don't count towards the
                // still-open result.
                answered = false;
                ((TextBox)Field(form, "txtDest")).Text = installFolder;
                ((Button)Field(form, "button1")).PerformClick();
            };
            timer.Start();
            // This blocks until the form closes, either by itself or through the timer, and exited
            // stays true only in the first case.
            Application.Run(form);
            timer.Stop();
            Assert.False(timedOut, "the updater neither exited nor showed a message");
            return exited;
        }

        [Fact]
        public void SettingsFileSetsServerUserPasswordAndProcess()
        {
            using (var form = new TeachersUpdater())
            {
                WriteSettings("TeacherApp", "ftp://127.0.0.1:2121/", "secret");
                Assert.True(ReadSettings(form));
                Assert.Equal("ftp://127.0.0.1:2121/", Field(form, "tFTPServer"));
                Assert.Equal("teach", Field(form, "tFTPUsername"));
                Assert.Equal("secret", Field(form, "tFTPPassword"));
                Assert.Equal("TeacherApp", Field(form, "keyWordUpdater"));

                // A space and "!" are not base64, so the reader must report false.
                File.WriteAllText("Tupdateinfo.urz", "not base64 !");
                Assert.False(ReadSettings(form));
            }
        }

        [Fact]
        public void ButtonEndsProgramDeletesOldUpdatersAndDownloadsAllFiles()
        {
            string updates = NewFolder("updates");
            var big = new byte[40000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(updates, "big.bin"), big);
            File.WriteAllText(Path.Combine(updates, "a.txt"), "small");
            // A nested file checks that subfolders on the server are created and filled.
            Directory.CreateDirectory(Path.Combine(updates, "sub"));
            File.WriteAllText(Path.Combine(updates, "sub", "c.txt"), "inner");
            // MONO_IOMAP would turn the backslash of this name into a separator, so cp makes the file (its argument string halves backslashes)
            Process.Start(new ProcessStartInfo("cp", "a.txt ..\\\\evil.txt") { WorkingDirectory = updates, UseShellExecute = false }).WaitForExit();
            WriteSettings("TeacherApp", StartServer(updates), "secret");

            string install = NewFolder("install");
            // Only the numbered updater and its config are expected to be removed, and
            // TUpdater.exe must survive.
            foreach (string name in new[] { "TUpdater.exe", "TUpdater_1.exe", "TUpdater_1.exe.config" })
            {
                File.WriteAllText(Path.Combine(install, name), name);
            }
            Process running = StartProgram();

            var form = new TeachersUpdater();
            Assert.True(RunUpdate(form, install));

            Assert.Equal(big, File.ReadAllBytes(Path.Combine(install, "big.bin")));
            Assert.Equal("small", File.ReadAllText(Path.Combine(install, "a.txt")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(install, "sub", "c.txt")));
            Assert.True(File.Exists(Path.Combine(install, "TUpdater.exe")));
            Assert.False(File.Exists(Path.Combine(install, "TUpdater_1.exe")));
            Assert.False(File.Exists(Path.Combine(install, "TUpdater_1.exe.config")));
            Assert.True(running.WaitForExit(5000));
            Assert.False(File.Exists(Path.Combine(work, "evil.txt")));
            Assert.Contains("InvalidPath", ReadLogs());
            var progress = (ProgressBar)Field(form, "progressBar2");
            Assert.Equal(progress.Maximum, progress.Value);
        }

        [Fact]
        public void FailedUpdatesAreReportedAndNotShownAsSuccess()
        {
            string updates = NewFolder("updates");
            File.WriteAllText(Path.Combine(updates, "a.txt"), "small");
            string address = StartServer(updates);
            string install = NewFolder("install");

            // the listing fails on a wrong password
            WriteSettings("NoSuchProgram", address, "wrong");
            using (var form = new TeachersUpdater())
            {
                ReadSettings(form);
                // A failed listing yields null and logs GetFileListEX. The later full run then
                // stops at a message, leaving the form open.
                Assert.Null(form.GetFileList(address));
            }
            Assert.Contains("GetFileListEX", ReadLogs());
            Assert.False(RunUpdate(new TeachersUpdater(), install));

            // an address not starting with ftp, and no settings file at all
            WriteSettings("NoSuchProgram", address.Replace("ftp://", "FTP://"), "secret");
            Assert.False(RunUpdate(new TeachersUpdater(), install));
            File.Delete("Tupdateinfo.urz");
            Assert.False(RunUpdate(new TeachersUpdater(), install));
            // None of the three failed runs may write anything into the install folder.
            Assert.Empty(Directory.GetFileSystemEntries(install));

            // a file that can't be written, and an install folder that doesn't exist, where the program is left running
            WriteSettings("TeacherApp", address, "secret");
            // A folder named a.txt blocks writing the downloaded file of that name.
            Directory.CreateDirectory(Path.Combine(install, "a.txt"));
            Assert.False(RunUpdate(new TeachersUpdater(), install));
            Process running = StartProgram();
            // With a missing install folder the running program must not be ended. It is killed by
            // hand because Dispose only stops the server.
            Assert.False(RunUpdate(new TeachersUpdater(), Path.Combine(work, "missing")));
            Assert.False(running.HasExited);
            running.Kill();
        }
    }
}
