/*
 * Runs a Windows Forms tool that backs up, restores or recovers the application's data by handing
 * the work to a PowerShell script. Main loads translated labels, relaunches itself elevated when
 * not run as administrator, and then shows the form built by BuildForm. The form gathers an action
 * and a folder, asks for confirmation before a restore, and runs the script on a worker thread.
 * While that runs, a shared busy flag blocks closing the form and starting a second run. Quote
 * escapes every value placed on the two command lines the tool builds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class BackupRestore
{
    /// <summary>
    /// Application base directory with the trailing separator removed, set first thing in Main;
    /// label files, the script path and -AppDirectory all derive from it.
    /// </summary>
    private static string root;
    private static string language = "fr";
    /// <summary>
    /// Empty unless a 64-character lowercase hex value was passed as the third argument, and then
    /// only forwarded to the script when non-empty.
    /// </summary>
    private static string fingerprint = "";
    /// <summary>
    /// Source-text to translated-text map; stays empty when the language file is missing, so T
    /// falls back to the original strings.
    /// </summary>
    private static Dictionary<string, string> labels = new Dictionary<string, string>();

    /// <summary>
    /// Looks the source string up in labels and returns it unchanged when no entry exists.
    /// </summary>
    private static string T(string source)
    {
        string translated;
        return labels.TryGetValue(source, out translated) ? translated : source;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Any first argument other than "Restore" or "Recover" ends up as the backup choice in
        // BuildForm.
        var mode = args.Length > 0 ? args[0] : "Backup";
        // Only the five listed codes are accepted; any other value keeps the default "fr", which
        // also fixes which label file is read.
        if (args.Length > 1 && Array.IndexOf(new[] { "fr", "en", "ar", "dyu", "mos" }, args[1]) >= 0) language = args[1];
        if (args.Length > 2 && System.Text.RegularExpressions.Regex.IsMatch(args[2], "^[a-f0-9]{64}$")) fingerprint = args[2];
        try
        {
            var labelFile = Path.Combine(root, "app", "data", "flutter_assets", "assets", "i18n", language + ".json");
            // A malformed label file throws here and lands in the general catch, so the tool shows
            // its error box and exits with 1 instead of opening.
            if (File.Exists(labelFile)) labels = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(labelFile, Encoding.UTF8));
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Without administrator rights the program starts a copy of itself through the runas
            // verb and returns that copy's exit code, so the form only ever runs in the elevated
            // process.
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                var info = new ProcessStartInfo(Application.ExecutablePath);
                info.UseShellExecute = true;
                info.Verb = "runas";
                // All three values are always passed, so an empty fingerprint becomes "" on the
                // command line; in the child that empty argument fails the hex check and leaves
                // fingerprint empty.
                info.Arguments = Quote(mode) + " " + Quote(language) + " " + Quote(fingerprint);
                using (var process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(BuildForm(mode));
            return 0;
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // When the native error code is 1223 the program exits with 0 and shows no error box.
            if (error.NativeErrorCode == 1223) return 0;
            MessageBox.Show(T("Impossible d’ouvrir l’outil de sauvegarde."), "BraviDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        catch
        {
            MessageBox.Show(T("Impossible d’ouvrir l’outil de sauvegarde."), "BraviDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static Form BuildForm(string mode)
    {
        var form = new Form { Text = T("Sauvegarde et restauration"), Width = 780, Height = 500, MinimumSize = new Size(760, 500), StartPosition = FormStartPosition.CenterScreen };
        // Arabic flips the whole form to right-to-left layout, including the control order.
        if (language == "ar") { form.RightToLeft = RightToLeft.Yes; form.RightToLeftLayout = true; }
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), RowCount = 7, ColumnCount = 1 };
        var choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        choice.Items.Add(T("Créer une sauvegarde")); choice.Items.Add(T("Restaurer une sauvegarde")); choice.Items.Add(T("Reprendre après une interruption"));
        // For example "Recover" selects index 2, and "Backup" or any unknown mode selects 0.
        choice.SelectedIndex = mode == "Restore" ? 1 : mode == "Recover" ? 2 : 0;
        var description = new Label { AutoSize = true, MaximumSize = new Size(690, 0), Padding = new Padding(0, 12, 0, 12) };
        var folder = new TextBox { Dock = DockStyle.Top, ReadOnly = true };
        var browse = new Button { AutoSize = true, Text = T("Choisir un dossier") };
        var result = new Label { AutoSize = true, MaximumSize = new Size(690, 0), Padding = new Padding(0, 12, 0, 12) };
        var progress = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee, Visible = false };
        var execute = new Button { AutoSize = true, Text = T("Continuer") };
        layout.Controls.Add(choice);
        layout.Controls.Add(description);
        layout.Controls.Add(folder);
        layout.Controls.Add(browse);
        layout.Controls.Add(result);
        layout.Controls.Add(progress);
        layout.Controls.Add(execute);
        form.Controls.Add(layout);
        // Captured by the handlers below; true only while the script runs, which blocks both
        // closing the form and a second click on Continue.
        var busy = false;
        Action update = () =>
        {
            description.Text = T(
                choice.SelectedIndex == 0 ? "Les ventes seront interrompues pendant la copie. Synchronisez toutes les caisses avant de sauvegarder. Le dossier contient les données et les clés du serveur." :
                choice.SelectedIndex == 1 ? "La restauration reprend les données à la date de la sauvegarde. L’ancienne base sera conservée. Les caisses devront être associées de nouveau ; leurs données locales ne seront pas effacées." :
                "Cette action remet l’ancienne base en place après une restauration interrompue.");
            // The recovery choice works without a folder, so the text box and browse button are
            // hidden for it.
            folder.Visible = browse.Visible = choice.SelectedIndex != 2;
        };
        update();
        // Changing the action clears the chosen folder and last result, so a folder picked for one
        // action is never reused for another.
        choice.SelectedIndexChanged += delegate { folder.Text = ""; result.Text = ""; update(); };
        browse.Click += delegate
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = T(choice.SelectedIndex == 0
                    ? "Choisissez où conserver la sauvegarde."
                    : "Choisissez le dossier contenant manifest.json et Store.");
                // Only a backup may create a new folder; a restore must point at an existing one.
                dialog.ShowNewFolderButton = choice.SelectedIndex == 0;
                if (dialog.ShowDialog(form) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            }
        };
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        execute.Click += async delegate
        {
            // Recovery needs no folder, while backup and restore return silently until one has
            // been chosen.
            if (busy || (choice.SelectedIndex != 2 && folder.Text.Length == 0)) return;
            var action = choice.SelectedIndex == 0 ? "Backup" : choice.SelectedIndex == 1 ? "Restore" : "Recover";
            if (action == "Restore")
            {
                try
                {
                    var manifest = Path.Combine(folder.Text, "manifest.json");
                    // The limit is 64 × 1024 × 1024 = 67,108,864 bytes; a larger manifest throws
                    // and gets the same error message as a damaged one.
                    if (new FileInfo(manifest).Length > 64 * 1024 * 1024) throw new InvalidOperationException();
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
                    var values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest, Encoding.UTF8));
                    // A missing key, a value of the wrong type or an unparsable date throws a
                    // cast, key or format exception, and all of these reach the catch below.
                    var shop = (Dictionary<string, object>)values["shop"];
                    var createdAt = DateTime.Parse((string)values["created_at"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    var question = T("Boutique :") + " " + Convert.ToString(shop["name"]) + Environment.NewLine +
                        T("Date de sauvegarde :") + " " + createdAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + Environment.NewLine + Environment.NewLine +
                        T("Confirmez la restauration de cette sauvegarde. Les opérations postérieures à sa date ne seront pas présentes dans la base restaurée.");
                    // The No button is the default, and declining returns before busy is set, so
                    // no control state needs restoring.
                    if (MessageBox.Show(form, question, T("Restaurer une sauvegarde"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                }
                catch
                {
                    MessageBox.Show(form, T("Sauvegarde incomplète, modifiée ou incompatible. Aucune restauration effectuée."), "BraviDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            var target = folder.Text;
            // Each backup goes into a new subfolder, for example BraviDex-yyyyMMdd-HHmmss-1a2b3c4d.
            // The 8 GUID hex characters keep two backups made in the same second apart.
            if (action == "Backup") target = Path.Combine(target, "BraviDex-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 8));
            // From here the controls are locked; the finally block below is the only place they
            // are unlocked again, including after the early return on a failed status.
            busy = true;
            choice.Enabled = browse.Enabled = execute.Enabled = false;
            progress.Visible = true;
            result.Text = T("Opération en cours. Ne fermez pas cet ordinateur.");
            try
            {
                var installer = Path.Combine(root, "setup", "install.ps1");
                // A missing script is treated like any other failure and shows the generic failure
                // text from the catch.
                if (!File.Exists(installer)) throw new InvalidOperationException();
                // The full path of the system PowerShell is built from the System folder rather
                // than relying on the search path.
                var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                var info = new ProcessStartInfo(powershell);
                info.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(installer) +
                    " -Action " + action + " -AppDirectory " + Quote(root) + " -BackupDirectory " + Quote(target);
                // An empty fingerprint omits the parameter entirely instead of passing an empty
                // value.
                if (fingerprint.Length > 0) info.Arguments += " -ExpectedFingerprint " + Quote(fingerprint);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                // The wait runs on a pool thread so the marquee keeps moving; the await resumes on
                // the UI thread, so the labels below can be set directly.
                var status = await Task.Run(delegate()
                {
                    using (var process = Process.Start(info)) { process.WaitForExit(); return process.ExitCode; }
                });
                // Exit codes 2 and 6 get their own messages and every other non-zero code gets the
                // generic failure text; the result is shown only in the label, with no message
                // box.
                if (status != 0)
                {
                    result.Text = T(status == 2
                        ? "Sauvegarde incomplète, modifiée ou incompatible. Aucune restauration effectuée."
                        : status == 6
                            ? "Une autre opération utilise déjà la base. Réessayez après sa fin."
                            : "L’opération a échoué. Les dossiers de données sont conservés. Si nécessaire, choisissez Reprendre après une interruption.");
                    return;
                }
                result.Text = T(action == "Backup"
                    ? "Sauvegarde terminée. Conservez ce dossier complet."
                    : action == "Restore"
                        ? "Restauration terminée. Associez de nouveau les caisses avec les informations du serveur ; les comptes et mots de passe de la sauvegarde sont conservés."
                        : "L’ancienne base a été remise en place.");
                // After a backup the text box shows the created subfolder, and its path is
                // appended to the message so the user can find it.
                if (action == "Backup") { folder.Text = target; result.Text += Environment.NewLine + target; }
                MessageBox.Show(form, result.Text, "BraviDex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
                result.Text = T("L’opération a échoué. Les dossiers de données sont conservés. Si nécessaire, choisissez Reprendre après une interruption.");
            }
            finally
            {
                // Runs after success, failure and the early return alike, so the form can always
                // be closed again.
                busy = false;
                choice.Enabled = browse.Enabled = execute.Enabled = true;
                progress.Visible = false;
            }
        };
        return form;
    }

    /// <summary>
    /// Wraps a value in double quotes using the escaping that the Windows command-line parser
    /// reverses, so paths with spaces, quotes or trailing backslashes arrive unchanged. For
    /// example, a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and an empty string becomes "".
    /// </summary>
    private static string Quote(string value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value)
        {
            // Backslashes are only counted here, because how many to write depends on the
            // character that follows them.
            if (character == '\\') { backslashes++; continue; }
            // Before a quote, each pending backslash is doubled and one more escapes the quote
            // itself; before any other character they are written as they are.
            builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            builder.Append(character);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }
}
