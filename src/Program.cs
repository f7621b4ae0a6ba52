/*
 * Installs, removes and registers a Revit add-in for each supported Revit year, from either
 * command-line switches or a one-page WinForms dialog. Main chooses a mode: uninstall, silent
 * install, or the dialog. Each install path passes a list of years to Install, which unpacks a zip
 * embedded in the executable into the per-user Revit Addins folders. Install then registers an
 * uninstall entry that points back at this same executable with /uninstall. An /addins-root path
 * redirects all file work and skips every registry and copy step.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Reflection; using System.Windows.Forms; using Microsoft.Win32;
namespace Miqyas.Setup
{
    static class Program
    {
        const string AppName = "Miqyas";
        const string Version = "1.0.0";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Miqyas";
        static readonly int[] Supported = { 2023, 2024, 2025, 2026, 2027 };

        [STAThread]
        static int Main(string[] args)
        {
            bool silent = args.Contains("/silent", StringComparer.OrdinalIgnoreCase);
            bool uninstall = args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase);
            // A switch given as the last argument, with no value after it, leaves its value null.
            int rootIndex = Array.FindIndex(args, a => a.Equals("/addins-root", StringComparison.OrdinalIgnoreCase));
            string testRoot = rootIndex >= 0 && rootIndex + 1 < args.Length ? args[rootIndex + 1] : null;
            // The text after /years is a comma list such as "2024,2025" and is parsed as-is, with
            // no check against Supported.
            string requested = args.SkipWhile(a => !a.Equals("/years", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
            try
            {
                // Uninstall takes priority, so /uninstall with /silent removes the add-in without
                // showing a message.
                if (uninstall) { Uninstall(testRoot); if (!silent) MessageBox.Show(S("تمت إزالة Miqyas.", "Miqyas was removed."), AppName); return 0; }
                if (silent)
                {
                    // Without /years, silent mode installs into every supported Revit found on the
                    // machine; a bad number throws FormatException, which is handled below.
                    var years = requested != null ? requested.Split(',').Select(int.Parse).ToList() : DetectRevit();
                    // Exit code 3 means nothing was selected to install; 1 means a handled
                    // failure.
                    if (years.Count == 0) { Console.Error.WriteLine("No supported Revit found"); return 3; }
                    Install(years, testRoot); return 0;
                }
                Application.EnableVisualStyles(); Application.Run(new InstallForm()); return 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException || ex is InvalidDataException)
            {
                // The full exception is written to the temp folder so a silent run still leaves a
                // trace.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "Miqyas-Setup-error.txt"), ex.ToString());
                if (!silent) MessageBox.Show(ex.Message, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        public static bool Arabic => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";
        public static string S(string ar, string en) => Arabic ? ar : en;

        public static List<int> DetectRevit()
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Years come back in Supported order, and a year counts only if Revit.exe exists under
            // Program Files\Autodesk\Revit <year>.
            return Supported.Where(y => File.Exists(Path.Combine(programs, "Autodesk", "Revit " + y, "Revit.exe"))).ToList();
        }

        static string AddinsRoot(string testRoot) => testRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");

        public static void Install(IEnumerable<int> years, string testRoot = null)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            {
                if (stream == null) throw new InvalidDataException("This installer has no payload.");
                using (var zip = new ZipArchive(stream))
                    foreach (int y in years)
                    {
                        // The zip keeps one Miqyas.dll per year under a "<year>/" folder, and a
                        // single shared Miqyas.addin at its root.
                        var entry = zip.GetEntry(y + "/Miqyas.dll") ?? throw new InvalidDataException("Missing files for Revit " + y);
                        string root = Path.Combine(AddinsRoot(testRoot), y.ToString());
                        string folder = Path.Combine(root, AppName);
                        Directory.CreateDirectory(folder);
                        // Earlier backups are cleared first, so at most one backup remains after
                        // this pass; locked ones are left in place.
                        foreach (string old in Directory.GetFiles(folder, "Miqyas.old-*"))
                            try { File.Delete(old); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        string dll = Path.Combine(folder, "Miqyas.dll");
                        // The existing DLL is moved aside because the one-argument ExtractToFile
                        // throws if the target already exists.
                        if (File.Exists(dll)) File.Move(dll, Path.Combine(folder, "Miqyas.old-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak"));
                        entry.ExtractToFile(dll);
                        // The manifest sits beside the Miqyas folder, not inside it, and is
                        // overwritten on every install.
                        zip.GetEntry("Miqyas.addin").ExtractToFile(Path.Combine(root, "Miqyas.addin"), true);
                    }
            }
            // Test runs never copy the executable or touch the registry.
            if (testRoot == null) RegisterUninstaller();
        }

        public static void Uninstall(string testRoot = null)
        {
            // Every supported year is visited whether or not it was installed, so missing folders
            // are simply skipped.
            foreach (int y in Supported)
            {
                string root = Path.Combine(AddinsRoot(testRoot), y.ToString());
                string addin = Path.Combine(root, "Miqyas.addin");
                if (File.Exists(addin)) File.Delete(addin);
                string folder = Path.Combine(root, AppName);
                // Folder removal failures, for example a DLL held open by a running Revit, are
                // ignored so the remaining years and the registry key are still processed.
                if (Directory.Exists(folder)) try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            if (testRoot == null) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }

        static void RegisterUninstaller()
        {
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
            Directory.CreateDirectory(local);
            string exe = Path.Combine(local, "Miqyas-Setup.exe");
            string current = Assembly.GetExecutingAssembly().Location;
            // The setup copies itself to LocalAppData so the uninstall command still works after
            // the downloaded file is gone; it skips the copy when already running from there,
            // since a file cannot be copied onto itself.
            if (!string.Equals(current, exe, StringComparison.OrdinalIgnoreCase)) File.Copy(current, exe, true);
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", AppName); key.SetValue("DisplayVersion", Version);
                key.SetValue("Publisher", AppName); key.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
                key.SetValue("QuietUninstallString", "\"" + exe + "\" /uninstall /silent");
                // These flags leave only Uninstall in the Windows apps list.
                key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
            }
        }

        public static string Eula()
        {
            // Reads the licence text embedded in the executable for display in the dialog.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EULA.txt"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }

    /// <summary>The bundled one-page installer: languages, Revit versions, one consent, one clear feedback line.</summary>
    sealed class InstallForm : Form
    {
        /// <summary>
        /// The list holds strings of the form "Revit &lt;year&gt;", which OnInstall parses back
        /// into numbers.
        /// </summary>
        readonly CheckedListBox _years = new CheckedListBox { CheckOnClick = true, Height = 90, Dock = DockStyle.Top };
        readonly CheckBox _accept = new CheckBox { Dock = DockStyle.Top, Height = 28 };
        readonly Button _install = new Button { Dock = DockStyle.Top, Height = 34, Enabled = false };
        public InstallForm()
        {
            Text = "Miqyas 1.0.0"; Width = 560; Height = 560;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            Padding = new Padding(14);
            // Arabic UI mirrors the whole layout, not only the text direction.
            if (Program.Arabic) { RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; }
            var eula = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = Program.Eula() };
            _accept.Text = Program.S("قرأت اتفاقية الاستخدام وأوافق عليها", "I have read and accept the licence agreement");
            // Install stays disabled until the licence box is ticked.
            _accept.CheckedChanged += (_, __) => _install.Enabled = _accept.Checked;
            _install.Text = Program.S("تثبيت", "Install");
            _install.Click += OnInstall;
            var detected = Program.DetectRevit();
            // Only detected versions are listed, each checked by default; with none found the list
            // is empty and installing does nothing.
            foreach (int y in detected) _years.Items.Add("Revit " + y, true);
            var hint = new Label { Dock = DockStyle.Top, Height = 28, Text = detected.Count > 0
                ? Program.S("نسخ Revit الموجودة على هالجهاز:", "Revit versions found on this computer:")
                : Program.S("ما لقيت نسخة Revit مدعومة (2023 إلى 2027).", "No supported Revit found (2023 to 2027).") };
            // Top-docked controls added later sit higher, so the visual order is hint, years,
            // consent, button, spacer, then the EULA filling the rest.
            Controls.Add(eula); Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
            Controls.Add(_install); Controls.Add(_accept); Controls.Add(_years); Controls.Add(hint);
        }
        void OnInstall(object sender, EventArgs e)
        {
            // Substring(6) drops the "Revit " prefix, so "Revit 2025" gives 2025.
            var years = _years.CheckedItems.Cast<string>().Select(t => int.Parse(t.Substring(6))).ToList();
            if (years.Count == 0) return;
            try
            {
                // No test root is passed here, so a dialog install always registers the
                // uninstaller.
                Program.Install(years);
                MessageBox.Show(this, Program.S("تم التثبيت. افتح Revit، ولما يسألك عن الإضافة اختار Always Load، وبتلاقي تبويب Miqyas.",
                    "Installed. Open Revit, choose Always Load if asked about the add-in, and look for the Miqyas tab."), "Miqyas");
                // The form closes only on success; after an error it stays open so the user can
                // retry.
                Close();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            { MessageBox.Show(this, ex.Message, "Miqyas", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
