using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Updater.Tests
{
    // Each test runs in its own working folder, where the form reads Tupdateinfo.urz and writes its logs
    public class UpdaterTests : IDisposable
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), "tupdater_" + Guid.NewGuid().ToString("N"));
        private readonly string oldDirectory = Environment.CurrentDirectory;

        public UpdaterTests()
        {
            Directory.CreateDirectory(work);
            Environment.CurrentDirectory = work;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
            Directory.Delete(work, true);
        }

        private static void WriteSettings(string processName, string ftpAddress, string password)
        {
            string text = string.Join("\n", "Teachers", processName, "", ftpAddress, "teach", password);
            File.WriteAllText("Tupdateinfo.urz", Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
        }

        private static object Field(TeachersUpdater form, string name)
        {
            return typeof(TeachersUpdater).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static bool ReadSettings(TeachersUpdater form)
        {
            return (bool)typeof(TeachersUpdater).GetMethod("GetEncryptedPath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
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

                File.WriteAllText("Tupdateinfo.urz", "not base64 !");
                Assert.False(ReadSettings(form));
            }
        }
    }
}
