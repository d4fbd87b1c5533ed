/*
 * Each test builds a fresh temporary root from the repository's stubs folder plus the built
 * programs, starts a program there through Driver, drives its window and message boxes, and then
 * checks the result label, the exit code and the files on disk. The constructor lays out the root
 * and sets the current folder, and Dispose removes the root and the backups folder beside it.
 * Within a test the order of Continue, Answer and Result calls matters: each Answer must meet a
 * box that the program actually shows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The programs find the root through their base folder and PowerShell through the current folder,
// so the tests run one at a time, each in a new root laid out from stubs/ and the built programs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each test instance gets its own root
    /// under the temp folder.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "root-" + Guid.NewGuid().ToString("N"));
    private readonly string backups;
    private readonly string shop;

    public Tests()
    {
        // The repository is taken as four levels above the test output folder, where stubs/ and
        // root/ are expected.
        var repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        Copy(Path.Combine(repository, "stubs"), root);
        // Only top-level .exe files are copied, and File.Copy without overwrite throws if stubs
        // already placed a file with the same name.
        foreach (var program in Directory.GetFiles(Path.Combine(repository, "root"), "*.exe")) File.Copy(program, Path.Combine(root, Path.GetFileName(program)));
        // A pwsh process started later inherits this folder, so the lock holder's relative
        // Store.lock lands in the root.
        Environment.CurrentDirectory = root;
        // This folder is not created here; one test asserts that it is still missing after a
        // refused backup.
        backups = root + "-backups";
        shop = Path.Combine(root, "Store", "shop.json");
    }

    public void Dispose()
    {
        // Each folder is deleted recursively and only if it exists, since most tests never create
        // backups.
        foreach (var folder in new[] { root, backups }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Files are copied first, then each subfolder is copied into a same-named subfolder, creating
    /// the target as it goes.
    /// </summary>
    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    /// <summary>
    /// Action 0 is backup, and it shows one OK box. The label ends with NewLine plus the new
    /// folder, so callers split on '\n' and take the last line.
    /// </summary>
    private static string Backup(Driver window, string folder)
    {
        window.Continue(0, folder);
        window.Answer(DialogResult.OK);
        return window.Result();
    }

    [Fact]
    public void Launcher_starts_the_desktop_application_in_app_with_the_network_flag()
    {
        Assert.Equal(0, Driver.Open(root, "ConfigureNetwork.exe").Exit());
        var log = Path.Combine(root, "app", "started.log");
        // Up to 100 polls at 100 ms, about 10 s, because the log may appear only after Exit
        // returns.
        for (var i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
        Assert.Equal("started in " + Path.Combine(root, "app") + " with: --amv-network", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void Launcher_without_the_desktop_application_shows_its_error_and_exits_1()
    {
        File.Delete(Path.Combine(root, "app", "bravidex_desktop.exe"));
        var launcher = Driver.Open(root, "ConfigureNetwork.exe");
        Assert.Contains("Impossible d’ouvrir la configuration réseau.", launcher.Answer(DialogResult.OK));
        Assert.Equal(1, launcher.Exit());
    }

    [Fact]
    public void Backup_copies_the_store_and_its_manifest_into_a_new_dated_subfolder()
    {
        var fingerprint = new string('a', 64);
        var window = Driver.Open(root, "BackupRestore.exe", "Backup", "fr", fingerprint);
        var result = Backup(window, backups);
        var backup = Directory.GetDirectories(backups).Single();
        // The folder name must end like "-12345678-123456-0a1b2c3d": eight digits, six digits,
        // then eight lowercase hex digits.
        Assert.Matches(@"-\d{8}-\d{6}-[0-9a-f]{8}$", backup);
        Assert.Equal("Sauvegarde terminée. Conservez ce dossier complet." + Environment.NewLine + backup, result);
        Assert.Equal(File.ReadAllText(shop), File.ReadAllText(Path.Combine(backup, "Store", "shop.json")));
        Assert.Contains(fingerprint, File.ReadAllText(Path.Combine(backup, "manifest.json")));
        Assert.Equal(0, window.Exit());
    }

    [Fact]
    public void Restore_asks_first_and_keeps_the_old_store_which_recover_puts_back()
    {
        var window = Driver.Open(root, "BackupRestore.exe");
        var backup = Backup(window, backups).Split('\n').Last();
        File.WriteAllText(shop, "{\"name\": \"Changée\"}");
        window.Continue(1, backup);
        // Answering No declines the restore, so the label stays empty and the changed shop.json is
        // kept.
        Assert.Contains("Boutique : Boutique exemple", window.Answer(DialogResult.No));
        Assert.Equal("", window.Result());
        Assert.Contains("Changée", File.ReadAllText(shop));
        window.Continue(1, backup);
        window.Answer(DialogResult.Yes);
        // After Yes, a second OK box comes before the result label is set.
        window.Answer(DialogResult.OK);
        Assert.StartsWith("Restauration terminée.", window.Result());
        Assert.Contains("Boutique exemple", File.ReadAllText(shop));
        Assert.Contains("Changée", File.ReadAllText(Path.Combine(root, "Store.previous", "shop.json")));
        // Action 2 takes no folder; afterwards shop.json again holds the changed content that was
        // kept in Store.previous.
        window.Continue(2, "");
        window.Answer(DialogResult.OK);
        Assert.Equal("L’ancienne base a été remise en place.", window.Result());
        Assert.Contains("Changée", File.ReadAllText(shop));
        Assert.Equal(0, window.Exit());
    }

    [Fact]
    public void Nothing_runs_without_a_folder_or_with_an_unreadable_manifest()
    {
        var window = Driver.Open(root, "BackupRestore.exe", "Restore");
        // An empty folder raises no box, so Result is read directly.
        window.Continue(1, "");
        Assert.Equal("", window.Result());
        window.Continue(1, Directory.CreateDirectory(backups).FullName);
        Assert.Contains("Sauvegarde incomplète, modifiée ou incompatible.", window.Answer(DialogResult.OK));
        Assert.Equal("", window.Result());
        // The refused restore must not leave a lock file behind.
        Assert.False(File.Exists(Path.Combine(root, "Store.lock")));
        window.Exit();
    }

    [Fact]
    public void Script_failures_show_their_own_messages_and_change_nothing()
    {
        var window = Driver.Open(root, "BackupRestore.exe", "Recover");
        // Recover runs before any restore has made Store.previous, so it fails.
        window.Continue(2, "");
        Assert.StartsWith("L’opération a échoué.", window.Result());
        // pwsh opens Store.lock with sharing None and holds it until its stdin closes; reading
        // "held" first ensures the lock is in place before Continue.
        var holder = Process.Start(new ProcessStartInfo("pwsh", "-NoProfile -Command \"$lock = [IO.File]::Open('Store.lock', 'OpenOrCreate', 'ReadWrite', 'None'); 'held'; [Console]::ReadLine()\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        });
        Assert.Equal("held", holder.StandardOutput.ReadLine());
        window.Continue(0, backups);
        // The busy message goes straight to the label, with no box to answer.
        Assert.Equal("Une autre opération utilise déjà la base. Réessayez après sa fin.", window.Result());
        holder.StandardInput.Close();
        holder.WaitForExit();
        Assert.False(Directory.Exists(backups));
        var backup = Backup(window, backups).Split('\n').Last();
        // Appending one space alters the backed-up store, so the restore is refused before
        // Store.previous is made.
        File.AppendAllText(Path.Combine(backup, "Store", "shop.json"), " ");
        window.Continue(1, backup);
        window.Answer(DialogResult.Yes);
        Assert.Equal("Sauvegarde incomplète, modifiée ou incompatible. Aucune restauration effectuée.", window.Result());
        Assert.False(Directory.Exists(Path.Combine(root, "Store.previous")));
        window.Exit();
    }

    [Theory]
    [InlineData("en", "Backup and restore|No")]
    [InlineData("xx", "Sauvegarde et restauration|No")]
    [InlineData("ar", "Sauvegarde et restauration|Yes")]
    public void Labels_come_from_the_language_file_with_french_kept_and_arabic_right_to_left(string language, string title)
    {
        var window = Driver.Open(root, "BackupRestore.exe", "Backup", language);
        Assert.Equal(title, window.Title());
        window.Exit();
    }
}
