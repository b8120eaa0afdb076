/*
 * Installs, updates, starts and uninstalls a per-user Windows launcher, and supplies its Spanish
 * and English text. Main picks a path from the first argument: self-tests, removal or uninstall.
 * Otherwise it compares its own location with the install path under Engine.Root. A copy running
 * from elsewhere acts as installer: it shows the language and licence dialog, copies or upgrades
 * the executable, then registers shortcuts and the uninstall entry before starting the installed
 * copy, which opens the main window. The launcher, the updater and the remover all use one
 * per-user named mutex, so none replaces or deletes files while another holds it.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading;

namespace NeotrieDistribution
{
    public static class Program
    {
        /// <summary>
        /// Per-user uninstall entry under HKCU; Register writes this path and Remove deletes it, so
        /// both must use the same constant.
        /// </summary>
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NeotrieLauncher";
        [STAThread]
        public static void Main(string[] args)
        {
            // Turning off legacy path handling and long-path blocking lets .NET Framework file
            // APIs accept paths longer than the classic MAX_PATH limit.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            // Outgoing HTTPS connections made through the .NET networking stack negotiate TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Test switches run before Localization.Load, so they never read language.txt;
                // their extra arguments are indexed directly, and a short argument list ends in
                // the catch below with exit code 1.
                if (args.Length > 0 && args[0] == "--self-test") { Tests.Run(args[1]); return; }
                if (args.Length > 0 && args[0] == "--test-package") { Tests.RealPackage(args[1], args[2], args[3]); return; }
                // The language is loaded before the remove and uninstall branches, so their
                // prompts use the language saved at install time.
                Localization.Load();
                if (args.Length > 0 && args[0] == "--remove") { Remove(); return; }
                if (args.Length > 0 && args[0] == "--uninstall")
                {
                    if (Engine.Running()) throw new Exception(Localization.Translate("Cierra Neotrie antes de desinstalar."));
                    if (MessageBox.Show(Localization.Translate("¿Desinstalar Neotrie? Los documentos y preferencias del juego se conservarán."), "Neotrie", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    // The guid in "N" format is 32 hex digits with no hyphens, giving a unique
                    // name with the "Neotrie-remove-" prefix that Remove checks; the copy runs as
                    // a separate process, so the installed executable can be deleted.
                    string remover = Path.Combine(Path.GetTempPath(), "Neotrie-remove-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Application.ExecutablePath, remover); Process.Start(remover, "--remove"); return;
                }
                string installPath = Path.Combine(Engine.Root, "NeotrieLauncher.exe");
                // GetFullPath normalises relative segments and the comparison ignores case. For
                // example, a run from Downloads\NeotrieLauncher.exe gives installer = true, while
                // a run from Engine.Root\NeotrieLauncher.exe gives false.
                bool installer = !string.Equals(Path.GetFullPath(Application.ExecutablePath), installPath, StringComparison.OrdinalIgnoreCase);
                if (installer)
                {
                    // Cancelling the dialog returns before any folder or file is created; the
                    // chosen language is then saved so the installed copy's Load picks it up.
                    if (!Localization.Setup()) return;
                    Directory.CreateDirectory(Engine.Root);
                    Localization.Save();
                    if (File.Exists(installPath))
                    {
                        // Only a strictly older installed file is replaced. With installed 1.0.5
                        // and embedded 1.0.6 it updates, while equal or newer versions are left in
                        // place and simply started.
                        Version current = new Version(FileVersionInfo.GetVersionInfo(installPath).FileVersion), embedded = Assembly.GetExecutingAssembly().GetName().Version;
                        if (current < embedded)
                        {
                            bool launcherClosed;
                            // launcherClosed is false when another process already created the
                            // mutex, which means an installed launcher is open; in that case this
                            // process does not own it and the update stops.
                            using (Mutex update = new Mutex(true, "Local\\NeotrieLauncher-" + Environment.UserName, out launcherClosed))
                            {
                                if (!launcherClosed) throw new Exception(Localization.Translate("Cierra el lanzador de Neotrie antes de actualizarlo."));
                                try
                                {
                                    // The new executable is written beside the target first, and
                                    // File.Replace then swaps it in and keeps the old file as
                                    // ".previous".
                                    File.Copy(Application.ExecutablePath, installPath + ".new", true);
                                    File.Replace(installPath + ".new", installPath, installPath + ".previous");
                                }
                                finally { update.ReleaseMutex(); }
                            }
                        }
                    }
                    else File.Copy(Application.ExecutablePath, installPath);
                    // A null version makes Register fall back to its default display version. The
                    // installed copy started next takes the window branch because its path now
                    // matches installPath.
                    Legal.SaveAcceptance(Engine.Root);
                    Register(null);
                    Process.Start(installPath);
                    return;
                }
                bool owned;
                // The same mutex name makes the launcher single-instance per user and blocks
                // updates and removal while the window is open.
                using (Mutex single = new Mutex(true, "Local\\NeotrieLauncher-" + Environment.UserName, out owned))
                {
                    if (!owned) { MessageBox.Show(Localization.Translate("El lanzador ya está abierto.")); return; }
                    try { Application.Run(new Window()); }
                    finally { single.ReleaseMutex(); }
                }
            }
            catch (Exception e) { MessageBox.Show(e.Message, "Neotrie", MessageBoxButtons.OK, MessageBoxIcon.Error); Environment.ExitCode = 1; }
        }
        /// <summary>
        /// Creates desktop and Start-menu "Neotrie.lnk" shortcuts through the WScript.Shell COM
        /// object by late binding, releasing both COM objects after each folder. It then writes the
        /// uninstall entry, whose UninstallString runs the installed exe with --uninstall. A null
        /// version shows "Launcher 1.0.6", and NoModify/NoRepair hide those actions in Windows'
        /// installed-apps list.
        /// </summary>
        public static void Register(string version)
        {
            string target = Path.Combine(Engine.Root, "NeotrieLauncher.exe");
            string[] folders = { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) };
            foreach (string folder in folders) { Directory.CreateDirectory(folder); Type t = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(t); object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(folder, "Neotrie.lnk") }); try { link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target }); link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Engine.Root }); link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null); } finally { Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); } }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) { k.SetValue("DisplayName", "Neotrie"); k.SetValue("Publisher", "GalleRio"); k.SetValue("DisplayVersion", version ?? "Launcher 1.0.6"); k.SetValue("UninstallString", "\"" + target + "\" --uninstall"); k.SetValue("InstallLocation", Engine.Root); k.SetValue("DisplayIcon", target); k.SetValue("NoModify", 1); k.SetValue("NoRepair", 1); }
        }
        private static void Remove()
        {
            // Safety guard: this codepath must never run outside a copy of the launcher
            string running = Path.GetFileName(Application.ExecutablePath);
            if (!running.StartsWith("Neotrie-remove-")) throw new Exception(Localization.Translate("Desinstalación no válida."));
            using (Mutex single = new Mutex(false, "Local\\NeotrieLauncher-" + Environment.UserName))
            {
                // Waits up to 10000 ms (ten seconds) for any open launcher to release the mutex
                // before giving up with a message.
                if (!single.WaitOne(10000)) throw new Exception(Localization.Translate("Cierra el lanzador y vuelve a desinstalar."));
                try
                {
                    if (Engine.Running()) throw new Exception(Localization.Translate("Cierra Neotrie antes de desinstalar."));
                    // Only these three subfolders and the four root files are removed;
                    // language.txt and Engine.Root itself are not in either list and remain.
                    foreach (string child in new[] { "versions", "downloads", "legal" }) { string path = Path.Combine(Engine.Root, child); if (Directory.Exists(path)) Engine.DeleteOwned(Engine.Root, path); }
                    foreach (string file in new[] { "NeotrieLauncher.exe", "installed.json", "installed.json.bak", "installed.json.tmp" }) { string path = Path.Combine(Engine.Root, file); if (File.Exists(path)) File.Delete(path); }
                    foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) }) { string path = Path.Combine(folder, "Neotrie.lnk"); if (File.Exists(path)) File.Delete(path); }
                    // Passing false means an already-missing key is not an error.
                    Registry.CurrentUser.DeleteSubKeyTree(Key, false);
                    MessageBox.Show(Localization.Translate("Neotrie se ha desinstalado. Los documentos y preferencias del juego se han conservado."));
                }
                finally { single.ReleaseMutex(); }
            }
        }
    }
    /// <summary>
    /// Spanish strings are the lookup keys; English text comes from an embedded JSON dictionary
    /// keyed by the Spanish source.
    /// </summary>
    public static class Localization
    {
        /// <summary>
        /// Detect maps any Spanish culture to "es" and every other culture to "en". For example,
        /// "es-AR" gives "es" and "fr-FR" gives "en".
        /// </summary>
        public static string Language = Detect(CultureInfo.CurrentUICulture.Name);
        public static string ProductName => Language == "es" ? "NeoTrie para Windows" : "NeoTrie for Windows";
        public static string Detect(string culture) => new CultureInfo(culture).TwoLetterISOLanguageName == "es" ? "es" : "en";
        private static Dictionary<string, string> ReadTranslations()
        {
            // The resource is read once, when the English field initialises; if the resource were
            // absent, the null stream would make the StreamReader constructor throw during type
            // initialisation.
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("Neotrie.Translations.json"))
            using (StreamReader reader = new StreamReader(resource)) return Engine.Json.Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
        }
        private static readonly Dictionary<string, string> English = ReadTranslations();
        /// <summary>
        /// Returns the input unchanged in Spanish mode or when no English entry exists, so
        /// untranslated strings still appear in Spanish.
        /// </summary>
        public static string Translate(string spanish) { return Language == "en" && English.TryGetValue(spanish, out string text) ? text : spanish; }
        /// <summary>
        /// Short alias that forwards to Translate.
        /// </summary>
        public static string T(string spanish) => Translate(spanish);
        /// <summary>
        /// A missing or unreadable file, or any value other than "es" or "en", leaves the
        /// culture-detected language in place.
        /// </summary>
        public static void Load() { try { string value = File.ReadAllText(Path.Combine(Engine.Root, "language.txt")).Trim(); if (value == "es" || value == "en") Language = value; } catch { } }
        public static void Save() { Directory.CreateDirectory(Engine.Root); File.WriteAllText(Path.Combine(Engine.Root, "language.txt"), Language); }
        public static ComboBox Picker()
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145 };
            // Index 0 is Spanish and 1 is English; SetupForm's selection handler relies on this
            // order.
            box.Items.AddRange(new object[] { "Español", "English" }); box.SelectedIndex = Language == "es" ? 0 : 1; return box;
        }
        /// <summary>
        /// Returns true only when the dialog closes with OK, which SetupForm allows only once the
        /// licence box is checked.
        /// </summary>
        public static bool Setup()
        {
            using (Form form = SetupForm()) return form.ShowDialog() == DialogResult.OK;
        }
        internal static Form SetupForm()
        {
                // Builds the install dialog. Install stays disabled until the licence checkbox is
                // ticked. FormClosing also cancels any OK close while it is unticked.
                Form f = new Form { ClientSize = new Size(600, 370), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10) };
                Branding.Apply(f, new Rectangle(23, 14, 50, 50));
                Label title = new Label { Name = "productTitle", Bounds = new Rectangle(82, 23, 280, 32), Font = new Font("Segoe UI", 16, FontStyle.Bold) };
                Label description = new Label { Bounds = new Rectangle(25, 65, 550, 115) };
                ComboBox language = Picker(); language.SetBounds(370, 20, 165, 28);
                Button ok = new Button { Name = "install", Bounds = new Rectangle(315, 320, 120, 32), DialogResult = DialogResult.OK, Enabled = false }, cancel = new Button { Bounds = new Rectangle(445, 320, 120, 32), DialogResult = DialogResult.Cancel };
                LinkLabel licence = new LinkLabel { Bounds = new Rectangle(25, 185, 300, 28) };
                LinkLabel privacy = new LinkLabel { Bounds = new Rectangle(340, 185, 220, 28) };
                CheckBox accept = new CheckBox { Name = "acceptLicence", Bounds = new Rectangle(25, 220, 550, 50), Checked = false };
                Label record = new Label { Bounds = new Rectangle(25, 275, 550, 40) };
                Action refresh = () => { f.Text = ProductName; title.Text = ProductName; description.Text = Translate("Instalar el lanzador de Neotrie para este usuario y crear accesos directos.\n\nEl juego se descargará al pulsar Instalar Neotrie. Necesitas conexión a Internet."); ok.Text = Translate("Instalar"); cancel.Text = Translate("Cancelar"); };
                Action legalRefresh = () => { licence.Text = Legal.Label(false); privacy.Text = Legal.Label(true); accept.Text = Language == "es" ? "He leído y acepto las condiciones de licencia de Neotrie." : "I have read and accept the Neotrie licence terms."; record.Text = Language == "es" ? "La aceptación se guarda en este ordenador. Puedes leer los documentos sin conexión." : "Acceptance is saved on this computer. Documents can be read offline."; };
                accept.CheckedChanged += delegate { ok.Enabled = accept.Checked; };
                licence.LinkClicked += delegate { Legal.Show(f, false); };
                privacy.LinkClicked += delegate { Legal.Show(f, true); };
                // Switching language clears the acceptance, so the licence must be accepted again
                // in the newly shown language.
                language.SelectedIndexChanged += delegate { Language = language.SelectedIndex == 0 ? "es" : "en"; accept.Checked = false; refresh(); legalRefresh(); };
                // Both refresh actions run once here so every label has text before the dialog is
                // first shown.
                f.Controls.AddRange(new Control[] { title, language, description, licence, privacy, accept, record, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel; refresh(); legalRefresh();
                f.FormClosing += delegate (object sender, FormClosingEventArgs e) { if (f.DialogResult == DialogResult.OK && !accept.Checked) e.Cancel = true; };
            return f;
        }
    }
}
