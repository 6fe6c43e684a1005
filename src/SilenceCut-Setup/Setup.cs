/*
 * Installs, updates or removes a DaVinci Resolve script for the current user by unpacking
 * gzip-compressed resources embedded in this executable. Main looks for the script entry file or
 * the app folder, asks the user with message boxes, then calls Extract. Extract sends .lua
 * resources to Resolve's Utility scripts folder and every other resource to the app folder. The
 * argument pair "/extract <folder>" unpacks into that folder with no prompts.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

internal static class Setup
{
    private const string Title = "SilenceCut pour DaVinci Resolve";

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();

        try
        {
            // Mode restitution seule.
            if (args.Length == 2 && args[0] == "/extract")
            {
                // A relative target resolves against the current directory, so "/extract out"
                // writes into out\app and out\menu.
                string dest = Path.GetFullPath(args[1]);
                Extract(Path.Combine(dest, "app"), Path.Combine(dest, "menu"));
                return 0;
            }

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string app = Path.Combine(appData, "SilenceCut-Resolve");
            string scripts = Path.Combine(appData, "Blackmagic Design", "DaVinci Resolve",
                                          "Support", "Fusion", "Scripts", "Utility");
            string entry = Path.Combine(scripts, "SilenceCut.lua");

            // Finding either piece counts as installed, so a partly removed install still gets the
            // reinstall or uninstall choice.
            if (File.Exists(entry) || Directory.Exists(app))
            {
                DialogResult answer = Ask(
                    "SilenceCut est déjà installé.\n\n" +
                    "Oui : réinstaller / mettre à jour\nNon : désinstaller\nAnnuler : ne rien faire",
                    MessageBoxButtons.YesNoCancel);

                if (answer == DialogResult.Cancel)
                    return 0;

                if (answer == DialogResult.No)
                {
                    if (File.Exists(entry)) File.Delete(entry);
                    // The recursive flag is needed because Delete fails on a folder that still
                    // holds files.
                    if (Directory.Exists(app)) Directory.Delete(app, true);
                    Info("SilenceCut a été désinstallé.");
                    return 0;
                }
            }
            else if (Ask("Installer SilenceCut pour DaVinci Resolve (utilisateur actuel) ?",
                         MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return 0;
            }

            // Yes in either dialog reaches this point, and File.Create truncates existing files,
            // so a reinstall overwrites in place.
            Cursor.Current = Cursors.WaitCursor;
            Extract(app, scripts);
            Cursor.Current = Cursors.Default;

            Info("Installation terminée.\n\nRedémarrez DaVinci Resolve, ouvrez une timeline, puis :\n" +
                 "Espace de travail > Scripts > SilenceCut\n(Workspace > Scripts > SilenceCut)");
            return 0;
        }
        catch (Exception e)
        {
            // Any failure ends up here, for example a file held open by a running Resolve, and the
            // process returns 1.
            MessageBox.Show("Échec : " + e.Message + "\n\nFermez DaVinci Resolve puis relancez l'installateur.",
                            Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // Ressources décompressées ; les .lua vont dans le dossier menu.
    private static void Extract(string app, string menu)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string res in asm.GetManifestResourceNames())
        {
            // Only the extension decides the target, and the resource name is used unchanged as
            // the file name.
            string dir = res.EndsWith(".lua") ? menu : app;
            Directory.CreateDirectory(dir);
            using (Stream src = asm.GetManifestResourceStream(res))
            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
            using (FileStream dst = File.Create(Path.Combine(dir, res)))
                gz.CopyTo(dst);
        }
    }

    private static DialogResult Ask(string text, MessageBoxButtons buttons)
    {
        return MessageBox.Show(text, Title, buttons, MessageBoxIcon.Question);
    }

    private static void Info(string text)
    {
        MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
