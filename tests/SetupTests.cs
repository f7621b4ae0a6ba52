/*
 * Runs the setup program through its assembly entry point with command-line arguments, then checks
 * exit codes and the add-in files it leaves under a temporary add-ins root. The install form's
 * consent checkbox is also checked for enabling the Install button. Each test gets its own root
 * folder, which Dispose deletes.
 */
using System; using System.IO; using System.Linq; using System.Windows.Forms; using Xunit;
namespace Miqyas.Setup.Tests
{
    // One class, so the tests that change the working folder (Program Files under Mono) never overlap.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's add-ins root separate.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "miqyas-test-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, true); }

        /// <summary>
        /// Invoking the entry point by reflection hands back Main's return value as the exit code;
        /// the cast expects Main to return int.
        /// </summary>
        static int Run(params string[] args) => (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });

        [Fact]
        public void SilentInstallPutsEachYearInPlaceAndSetsTheOldDllAside()
        {
            Assert.Equal(0, Run("/silent", "/years", "2024,2025", "/addins-root", _root));
            foreach (string y in new[] { "2024", "2025" })
            {
                Assert.True(File.Exists(Path.Combine(_root, y, "Miqyas.addin")));
                Assert.True(File.Exists(Path.Combine(_root, y, "Miqyas", "Miqyas.dll")));
            }
            // Installing 2024 again over the existing DLL must leave exactly one Miqyas.old-*.bak
            // beside it.
            Assert.Equal(0, Run("/silent", "/years", "2024", "/addins-root", _root));
            Assert.Single(Directory.GetFiles(Path.Combine(_root, "2024", "Miqyas"), "Miqyas.old-*.bak"));
        }

        [Fact]
        public void UninstallRemovesTheAddinForEveryYear()
        {
            Run("/silent", "/years", "2023,2027", "/addins-root", _root);
            Assert.Equal(0, Run("/uninstall", "/silent", "/addins-root", _root));
            // Uninstall without /years must clear both installed years.
            Assert.Empty(Directory.GetFiles(_root, "*", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetDirectories(_root, "Miqyas", SearchOption.AllDirectories));
        }

        [Fact]
        public void InstallIsEnabledOnlyWhileTheConsentBoxIsTicked()
        {
            using (var form = new InstallForm())
            {
                var accept = form.Controls.OfType<CheckBox>().Single();
                var install = form.Controls.OfType<Button>().Single();
                Assert.False(install.Enabled);
                accept.Checked = true; Assert.True(install.Enabled);
                accept.Checked = false; Assert.False(install.Enabled);
            }
        }

        [Fact]
        public void ErrorsGiveExitCodesOneAndThree()
        {
            string error = Path.Combine(Path.GetTempPath(), "Miqyas-Setup-error.txt");
            // Removing any earlier error file means the checks below read only this run's output.
            File.Delete(error);
            Assert.Equal(1, Run("/silent", "/years", "x", "/addins-root", _root));
            Assert.Contains("FormatException", File.ReadAllText(error));
            // 2022 parses as a year but is refused, and the message names Revit 2022.
            Assert.Equal(1, Run("/silent", "/years", "2022", "/addins-root", _root));
            Assert.Contains("Revit 2022", File.ReadAllText(error));
            string before = Environment.CurrentDirectory;
            // With no /years and the working folder moved to the root, the run is expected to exit
            // with 3.
            Directory.CreateDirectory(_root); Environment.CurrentDirectory = _root;
            try { Assert.Equal(3, Run("/silent", "/addins-root", _root)); }
            finally { Environment.CurrentDirectory = before; }
        }
    }
}
