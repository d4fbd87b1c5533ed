/*
 * Starts the desktop executable in the app folder beside this program with the --amv-network
 * argument, returning 0 once it starts, or showing an error box and returning 1 if the start
 * throws.
 */
using System;
using System.Diagnostics;
using System.IO;

internal static class ConfigureNetwork
{
  [STAThread]
  private static int Main()
  {
    try
    {
      var appDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
      var psi = new ProcessStartInfo(
        Path.Combine(appDir, "bravidex_desktop.exe"),
        "--amv-network")
      {
        UseShellExecute = false,
        WorkingDirectory = appDir
      };
      // The exit code only reports whether the start succeeded, since nothing waits for the child
      // process.
      Process.Start(psi);
      return 0;
    }
    catch (Exception ex)
    {
      System.Windows.Forms.MessageBox.Show(
        "Impossible d’ouvrir la configuration réseau.\n\n" + ex.Message,
        "BraviDex – Configuration réseau",
        System.Windows.Forms.MessageBoxButtons.OK,
        System.Windows.Forms.MessageBoxIcon.Error);
      return 1;
    }
  }
}
