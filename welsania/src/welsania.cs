/*
 * A Windows Forms tool for an emulator installed on the machine, with three actions on cards: open
 * its download page, neutralise its URL protocol for the current user and stop its processes, or
 * run its registered uninstaller. Each button handler reports progress through a shared status
 * label and sends every exception to one error routine. Protocol repair and uninstall rely on
 * static helpers that scan the registry, match emulator paths and split uninstall commands. The
 * same helpers are run by a self-test mode in Main, which also renders the window to an image
 * without changing the system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

/// <summary>
/// One uninstall entry found in the registry; ToString returns Name so the picker combo box can
/// show it directly.
/// </summary>
internal class Install {
    public string Name;
    public string Command;
    public override string ToString() { return Name; }
}

internal class MainWindow : Form {
    private static readonly Color Bg = Color.FromArgb(15, 20, 32);
    private static readonly Color PanelColor = Color.FromArgb(25, 33, 49);
    private static readonly Color Accent = Color.FromArgb(70, 222, 180);
    /// <summary>
    /// Status line under the cards, rewritten by every action handler and by Fail.
    /// </summary>
    private Label status;

    public MainWindow() {
        Text = "welsania | GameLoop Tools"; ClientSize = new Size(680, 600);
        BackColor = Bg; ForeColor = Color.White; Font = new Font("Segoe UI", 10);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        // LabelAt applies a plain font, so the heading's font is replaced afterwards to make it
        // bold.
        Label brand = LabelAt("welsania", 30, 17, 150, 65, 38, Accent); brand.Font = new Font("Segoe UI", 38, FontStyle.Bold);
        LabelAt("GAMELOOP TOOLS", 35, 90, 400, 28, 13, Color.White);
        Label tag = LabelAt("ثلاث أدوات بسيطة لإدارة محاكي GameLoop", 30, 122, 620, 30, 12, Color.Silver);
        tag.TextAlign = ContentAlignment.MiddleRight;
        Card(175, "إصلاح GameLoop", "تطبيق إصلاح رابط المحاكي القديم مع حفظ نسخة احتياطية", "إصلاح", Fix, Accent);
        Card(290, "إزالة GameLoop", "تشغيل أداة إزالة المحاكي المسجلة في ويندوز", "إزالة", Uninstall, Color.FromArgb(255, 139, 132));
        Card(405, "تحميل GameLoop", "فتح الموقع الرسمي للحصول على المثبت", "تحميل", Download, Color.FromArgb(129, 178, 255));
        status = LabelAt("جاهز", 30, 530, 620, 45, 10, Color.Silver);
        status.TextAlign = ContentAlignment.MiddleRight;
    }

    /// <summary>
    /// Creates a label, adds it to the form and returns it so callers can change alignment or font
    /// afterwards.
    /// </summary>
    private Label LabelAt(string text, int x, int y, int w, int h, int size, Color color) {
        Label lb = new Label(); lb.Text = text; lb.Location = new Point(x, y); lb.Size = new Size(w, h);
        lb.Font = new Font("Segoe UI", size); lb.ForeColor = color; Controls.Add(lb); return lb;
    }

    /// <summary>
    /// Builds one 620x100 panel with the button on the left and right-aligned title and detail text
    /// from x 155 to 600, then wires the button's Click to the given handler.
    /// </summary>
    private void Card(int y, string title, string detail, string action, EventHandler handler, Color color) {
        Panel card = new Panel(); card.Location = new Point(30, y); card.Size = new Size(620, 100); card.BackColor = PanelColor;
        Label titleLabel = new Label(); titleLabel.Text = title; titleLabel.Location = new Point(155, 14);
        titleLabel.Size = new Size(445, 30); titleLabel.TextAlign = ContentAlignment.MiddleRight;
        titleLabel.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        Label detailLabel = new Label(); detailLabel.Text = detail; detailLabel.Location = new Point(155, 49);
        detailLabel.Size = new Size(445, 36); detailLabel.TextAlign = ContentAlignment.MiddleRight;
        detailLabel.ForeColor = Color.Silver; detailLabel.Font = new Font("Segoe UI", 10);
        Button button = new Button(); button.Text = action; button.Location = new Point(18, 27); button.Size = new Size(115, 46);
        button.BackColor = color; button.ForeColor = Bg; button.FlatStyle = FlatStyle.Flat;
        button.Font = new Font("Segoe UI", 12, FontStyle.Bold); button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderSize = 0; button.Click += handler;
        card.Controls.Add(titleLabel); card.Controls.Add(detailLabel); card.Controls.Add(button); Controls.Add(card);
    }

    /// <summary>
    /// Shared error path: marks the status as failed and shows the exception message in a modal box
    /// owned by this window.
    /// </summary>
    private void Fail(Exception ex) {
        status.Text = "لم تكتمل العملية";
        MessageBox.Show(this, ex.Message, "welsania", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    private void Download(object sender, EventArgs args) {
        try {
            // UseShellExecute is needed so the address opens in the default browser instead of
            // being treated as an executable.
            Process.Start(new ProcessStartInfo("https://www.gameloop.com/") { UseShellExecute = true });
            status.Text = "تم فتح موقع GameLoop الرسمي";
        } catch (Exception ex) { Fail(ex); }
    }

    private void Fix(object sender, EventArgs args) {
        if (MessageBox.Show(this, "هذا الإصلاح يعطّل فتح روابط gameloop:// للمستخدم الحالي، ويغلق عمليات المحاكي.\nاحفظ تقدمك قبل المتابعة. هل تريد تطبيقه؟",
                "welsania — إصلاح", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        string backup = null;
        try {
            // Each run gets its own folder under Documents, named by a timestamp down to
            // milliseconds, so repeated runs never overwrite an earlier backup.
            backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "az_GameLoop_Backups",
                DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(backup);
            string reg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe");
            bool hadValue;
            // The key is opened read-only only to test whether it exists; this decides both the
            // export and what the restore script imports.
            using (Microsoft.Win32.RegistryKey old = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\gameloop")) hadValue = old != null;
            if (hadValue) {
                ProcessStartInfo export = new ProcessStartInfo(reg, "export \"" + @"HKCU\Software\Classes\gameloop" + "\" \"" + Path.Combine(backup, "before.reg") + "\" /y");
                export.UseShellExecute = false; export.CreateNoWindow = true;
                // A failed export throws before any registry write, so the key is never changed
                // without a backup.
                using (Process p = Process.Start(export)) { p.WaitForExit(); if (p.ExitCode != 0) throw new IOException("تعذر حفظ النسخة الاحتياطية؛ لم يتم تطبيق الإصلاح."); }
            }
            // The undo script first deletes the key this fix creates and then, if a backup exists,
            // imports it from the script's own folder through %~dp0. When there was no prior key,
            // deleting it is the whole restore.
            string restore = "@echo off\r\n\"%SystemRoot%\\System32\\reg.exe\" delete \"HKCU\\Software\\Classes\\gameloop\" /f\r\n";
            if (hadValue) restore += "\"%SystemRoot%\\System32\\reg.exe\" import \"%~dp0before.reg\"\r\n";
            restore += "pause\r\n";
            // The script is written before the registry is modified, so an undo file exists even
            // if a later step fails.
            File.WriteAllText(Path.Combine(backup, "Restore.cmd"), restore, System.Text.Encoding.ASCII);
            // An empty "URL Protocol" value is what makes Windows treat the key as a URL scheme
            // handler.
            using (Microsoft.Win32.RegistryKey root = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\gameloop"))
                root.SetValue("URL Protocol", "", Microsoft.Win32.RegistryValueKind.String);
            // The open command becomes cmd.exe /d /c exit: /d skips AutoRun commands and /c exit
            // ends at once, so clicking a link starts nothing.
            using (Microsoft.Win32.RegistryKey cmd = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\gameloop\shell\open\command"))
                cmd.SetValue("", "\"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe") + "\" /d /c exit", Microsoft.Win32.RegistryValueKind.String);
            System.Text.StringBuilder log = new System.Text.StringBuilder("Protocol fix applied: " + DateTime.Now + Environment.NewLine);
            // Each process is disposed after inspection. Reading MainModule raises Win32Exception
            // for protected or other-bitness processes and InvalidOperationException for exited
            // ones; those are skipped silently, while other errors go into the log.
            foreach (Process p in Process.GetProcesses()) { using (p) { try {
                string name = p.MainModule.FileName;
                if (IsEmulatorPath(name)) { p.Kill(); log.AppendLine("Stopped: " + name); }
            } catch (Exception ex) { if (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is NotSupportedException) continue; log.AppendLine(ex.Message); } } }
            File.WriteAllText(Path.Combine(backup, "fix.log"), log.ToString(), System.Text.Encoding.UTF8);
            status.Text = "تم تطبيق إصلاح الرابط — أعد فتح المحاكي";
            MessageBox.Show(this, "تم تطبيق إصلاح الرابط. أعد فتح GameLoop.\n\nالنسخة الاحتياطية وملف التراجع Restore.cmd:\n" + backup, "welsania", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch (Exception ex) { Fail(new Exception(ex.Message + (backup == null ? "" : "\nملفات الاستعادة، إن تم إنشاؤها: " + backup))); }
    }

    internal static bool IsEmulatorPath(string path) {
        if (string.IsNullOrEmpty(path)) return false;
        string normal = path.Replace('/', '\\');
        return normal.IndexOf(@"\TxGameAssistant\", StringComparison.OrdinalIgnoreCase) >= 0 ||
            normal.IndexOf(@"\Tencent\GameLoop\", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Searches HKCU and HKLM in both 32- and 64-bit views, four combinations in all. An entry is
    /// kept if its DisplayName contains the product name or its key is named MobileGamePC.
    /// </summary>
    internal static List<Install> FindInstalls() {
        List<Install> result = new List<Install>();
        // Different views can expose the same entry, so duplicates are removed by uninstall
        // command, ignoring case.
        HashSet<string> commands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Microsoft.Win32.RegistryHive[] hives = { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine };
        foreach (Microsoft.Win32.RegistryHive hive in hives)
        foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 }) {
            try {
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                using (Microsoft.Win32.RegistryKey uninstall = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
                    if (uninstall == null) continue;
                    foreach (string key in uninstall.GetSubKeyNames()) using (Microsoft.Win32.RegistryKey item = uninstall.OpenSubKey(key)) {
                        if (item == null) continue;
                        // Convert.ToString turns a missing value into an empty string, so the
                        // IndexOf call below is safe when DisplayName is absent.
                        string display = Convert.ToString(item.GetValue("DisplayName"));
                        if (display.IndexOf("GameLoop", StringComparison.OrdinalIgnoreCase) < 0 && !key.Equals("MobileGamePC", StringComparison.OrdinalIgnoreCase)) continue;
                        string command = Convert.ToString(item.GetValue("UninstallString"));
                        if (!string.IsNullOrWhiteSpace(command) && commands.Add(command)) result.Add(new Install { Name = string.IsNullOrEmpty(display) ? "GameLoop" : display, Command = command });
                    }
                }
            } catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { }
        }
        return result;
    }

    internal static string[] ParseCommand(string command) {
        string value = Environment.ExpandEnvironmentVariables(command).Trim();
        if (value.StartsWith("\"")) { int end = value.IndexOf('"', 1); if (end < 0) throw new FormatException("Invalid uninstall command."); return new[] { value.Substring(1, end - 1), value.Substring(end + 1).Trim() }; }
        int dot = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); if (dot < 0) throw new FormatException("Uninstaller is not an executable.");
        return new[] { value.Substring(0, dot + 4), value.Substring(dot + 4).Trim() };
    }

    /// <summary>
    /// Finds registered uninstallers, lets the user choose when there are several, checks the
    /// command, asks for confirmation and launches it elevated.
    /// </summary>
    private void Uninstall(object sender, EventArgs args) {
        try {
            List<Install> installs = FindInstalls();
            if (installs.Count == 0) { MessageBox.Show(this, "لم يتم العثور على إزالة GameLoop مسجلة في ويندوز. لن يتم حذف ملفات عشوائياً.\nإذا كانت نسختك محمولة، احذفها عبر أداة الإزالة الموجودة في مجلدها.", "welsania", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Install selected = installs[0];
            // The picker appears only for two or more entries and defaults to the first; closing
            // it without OK cancels the whole action.
            if (installs.Count > 1) using (Form picker = new Form()) using (ComboBox choice = new ComboBox()) using (Button ok = new Button()) {
                picker.Text = "welsania — اختر النسخة"; picker.Size = new Size(480, 210); picker.StartPosition = FormStartPosition.CenterParent;
                picker.FormBorderStyle = FormBorderStyle.FixedDialog; picker.MinimizeBox = false; picker.MaximizeBox = false;
                choice.Left = 20; choice.Top = 25; choice.Width = 420; choice.DropDownStyle = ComboBoxStyle.DropDownList;
                foreach (Install item in installs) choice.Items.Add(item); choice.SelectedIndex = 0;
                ok.Text = "متابعة"; ok.Left = 330; ok.Top = 95; ok.Width = 110; ok.DialogResult = DialogResult.OK;
                picker.Controls.Add(choice); picker.Controls.Add(ok); picker.AcceptButton = ok;
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                selected = (Install)choice.SelectedItem;
            }
            string[] command = ParseCommand(selected.Command);
            // MSI entries are redirected to the system msiexec, and a /I switch followed by
            // whitespace or a brace becomes /x. For example "/I{code}" turns into "/x{code}",
            // which uninstalls instead of installing or repairing.
            if (Path.GetFileName(command[0]).Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)) {
                command[0] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
                command[1] = System.Text.RegularExpressions.Regex.Replace(command[1], @"(?i)/i(?=\s|\{)", "/x");
            } else if (!Path.IsPathRooted(command[0]) || !File.Exists(command[0])) throw new FileNotFoundException("ملف إزالة المحاكي غير موجود:", command[0]);
            if (MessageBox.Show(this, "سيتم تشغيل أداة الإزالة الخاصة بـ " + selected.Name + ".\nقد تُحذف الألعاب وبياناتها داخل المحاكي.\n\n" + command[0] + "\n\nمتابعة؟",
                    "welsania — إزالة", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The runas verb requests elevation and only works with UseShellExecute enabled. The
            // working directory is the uninstaller's own folder.
            ProcessStartInfo start = new ProcessStartInfo(command[0], command[1]) { UseShellExecute = true, Verb = "runas" };
            start.WorkingDirectory = Path.GetDirectoryName(command[0]); Process.Start(start); status.Text = "تم فتح أداة الإزالة — أكمل الخطوات في نافذتها";
        } catch (Exception ex) { Fail(ex); }
    }
}

internal static class Program {
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // Running with "--self-test <folder>" checks path matching and both command forms, renders
        // the window to preview.png and writes a pass note into that folder. Any failed check
        // throws, and Fix, Uninstall and Download are never called.
        if (args.Length == 2 && args[0] == "--self-test") {
            Directory.CreateDirectory(args[1]);
            if (!MainWindow.IsEmulatorPath(@"D:\TxGameAssistant\ui\AndroidEmulator.exe") || MainWindow.IsEmulatorPath(@"C:\Other\adb.exe")) throw new Exception("Path test failed");
            if (MainWindow.ParseCommand("\"C:\\Program Files\\GameLoop\\uninstall.exe\" /S")[1] != "/S") throw new Exception("Quoted command test failed");
            if (MainWindow.ParseCommand("C:\\Program Files\\GameLoop\\uninstall.exe /S")[0] != "C:\\Program Files\\GameLoop\\uninstall.exe") throw new Exception("Unquoted command test failed");
            using (MainWindow window = new MainWindow()) { window.Show(); Application.DoEvents(); using (Bitmap image = new Bitmap(window.Width, window.Height)) { window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size)); image.Save(Path.Combine(args[1], "preview.png")); } }
            File.WriteAllText(Path.Combine(args[1], "test-result.txt"), "PASS: path boundaries, quoted/unquoted uninstall commands, UI rendering. No fix, uninstall, browser launch or registry writes executed.");
            return;
        }
        Application.Run(new MainWindow());
    }
}
