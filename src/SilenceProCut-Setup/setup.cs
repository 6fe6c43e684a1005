/*
 * Installs, updates or removes SilenceProCut for the current user by unpacking gzip-compressed
 * resources embedded in this executable. Main chooses between a silent "/extract" mode and
 * dialog-driven install, reinstall or uninstall, then calls Extract. Extract sends each resource
 * by name: ".lua" resources go to the Resolve Utility scripts folder and everything else goes to
 * the companion folder. Ask and Info show message boxes that share Title, and any exception ends
 * in an error dialog with exit code 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Installateur SilenceProCut pour DaVinci Resolve.
///  - Dossier compagnon : %APPDATA%\SilenceCut-Resolve
///  - Script menu : %APPDATA%\Blackmagic Design\DaVinci Resolve\Support\Fusion\Scripts\Utility
/// </summary>
static class Setup
{
    const string Title = "SilenceProCut pour DaVinci Resolve";

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Only exactly two arguments trigger this dialog-free mode, so "/extract out" writes
            // to out\app and out\menu; any other argument list falls through to the interactive
            // path.
            if (args.Length == 2 && args[0] == "/extract")
            {
                string root = Path.GetFullPath(args[1]);
                Extract(Path.Combine(root, "app"), Path.Combine(root, "menu"));
                return 0;
            }

            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string companionDir = Path.Combine(appdata, "SilenceCut-Resolve");
            string menuDir = Path.Combine(appdata, "Blackmagic Design", "DaVinci Resolve",
                                          "Support", "Fusion", "Scripts", "Utility");
            string menuScript = Path.Combine(menuDir, "SilenceProCut.lua");
            string oldMenuScript = Path.Combine(menuDir, "SilenceCut.lua");

            // Any one of the three markers counts as an existing install, including the old script
            // name; answering Yes falls through to the extraction below and overwrites files.
            if (File.Exists(menuScript) || File.Exists(oldMenuScript) || Directory.Exists(companionDir))
            {
                var answer = Ask(
                    "SilenceProCut est déjà installé.\n\n" +
                    "Oui : réinstaller / mettre à jour\n" +
                    "Non : désinstaller\n" +
                    "Annuler : ne rien faire",
                    MessageBoxButtons.YesNoCancel);
                if (answer == DialogResult.Cancel) return 0;
                if (answer == DialogResult.No)
                {
                    if (File.Exists(menuScript)) File.Delete(menuScript);
                    if (File.Exists(oldMenuScript)) File.Delete(oldMenuScript);
                    // The delete is recursive, so everything under the companion folder is
                    // removed, not only the extracted files.
                    if (Directory.Exists(companionDir)) Directory.Delete(companionDir, true);
                    Info(
                        "SilenceProCut a été désinstallé.");
                    return 0;
                }
            }
            else if (Ask("Installer SilenceProCut pour DaVinci Resolve (utilisateur actuel) ?",
                         MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return 0;
            }

            Cursor.Current = Cursors.WaitCursor;
            Extract(companionDir, menuDir);
            // Ancien nom de script du menu : remplace par SilenceProCut.
            if (File.Exists(oldMenuScript)) File.Delete(oldMenuScript);
            Cursor.Current = Cursors.Default;

            Info(
                "Installation terminée.\n\n" +
                "Redémarrez DaVinci Resolve, ouvrez une timeline, puis :\n" +
                "Espace de travail > Scripts > SilenceProCut\n" +
                "(Workspace > Scripts > SilenceProCut)");
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Échec : " + ex.Message + "\n\nFermez DaVinci Resolve puis relancez l'installateur.",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Each resource name becomes the file name as is, and File.Create overwrites existing files; a
    /// resource that is not valid gzip throws while copying, and Main reports the failure.
    /// </summary>
    static void Extract(string app, string menu)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string name in asm.GetManifestResourceNames())
        {
            // The suffix test is case-sensitive, so a name ending in ".LUA" would go to the app
            // folder.
            string dir = name.EndsWith(".lua") ? menu : app;
            // CreateDirectory does nothing if the folder exists, so repeating it per resource is
            // harmless.
            Directory.CreateDirectory(dir);
            using (Stream src = asm.GetManifestResourceStream(name))
            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
            using (FileStream dst = File.Create(Path.Combine(dir, name)))
                gz.CopyTo(dst);
        }
    }

    static DialogResult Ask(string text, MessageBoxButtons buttons)
    {
        return MessageBox.Show(text, Title, buttons, MessageBoxIcon.Question);
    }
    static void Info(string text)
    {
        MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
