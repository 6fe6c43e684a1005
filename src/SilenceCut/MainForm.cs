/*
 * Shows a settings window for one timeline's clips, then finds the parts of each clip to keep by
 * running ffmpeg's silencedetect filter on its audio. The constructor lays out the controls and
 * enables cutting only when the licence state is valid. Start reads the settings and runs Cut on a
 * background thread, which passes progress and errors back to the window through BeginInvoke. Cut
 * calls Silences for each clip, turns the silence start and end times into widened speech spans
 * with Keep, and writes every span to the cuts file in a single write at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Start and Duration are seconds: they bound the ffmpeg read, and Start is added to every kept
/// offset. Track and Index are only copied into the output lines.
/// </summary>
internal class Clip
{
    public int Track;
    public double Start;
    public double Duration;
    public string Path;
    public int Index;
}

internal class MainForm : Form
{
    private List<Clip> clips;
    private string cutsPath;
    private NumericUpDown threshold = new NumericUpDown();
    private NumericUpDown minimum = new NumericUpDown();
    private NumericUpDown margin = new NumericUpDown();
    private Label licence = new Label();
    private TextBox key = new TextBox();
    private Button cut = new Button();
    private ProgressBar progress = new ProgressBar();

    public MainForm(string name, List<Clip> clips, string cutsPath)
    {
        this.clips = clips; this.cutsPath = cutsPath;
        Text = "SilenceCut"; ClientSize = new Size(460, 330); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        Place(new Label { Text = "Timeline : " + name + " (" + clips.Count + " clips)" }, 10, 12, 440);
        Setting("Seuil du silence (dB) :", threshold, -90, 0, -40, 0, 45);
        Setting("Silence le plus court à couper (s) :", minimum, 0.1m, 10, 0.5m, 1, 75);
        Setting("Marge gardée autour de la parole (s) :", margin, 0, 2, 0.1m, 2, 105);
        Place(licence, 10, 145, 440); licence.Height = 40;
        key.Text = License.SavedKey(); Place(key, 10, 190, 200);
        Button activate = new Button { Text = "Activer" }; Place(activate, 220, 188, 90);
        activate.Click += delegate { ShowState(License.Activate(key.Text)); };
        Button release = new Button { Text = "Libérer cet ordinateur" }; Place(release, 320, 188, 130);
        release.Click += delegate { ShowState(License.Release()); };
        cut.Text = "Couper les silences"; Place(cut, 10, 235, 440); cut.Height = 35;
        cut.Click += delegate { Start(); };
        // Cut reports i + 1 after each clip, so the bar reaches Maximum on the last clip.
        progress.Maximum = clips.Count; Place(progress, 10, 285, 440);
        ShowState(License.Check());
    }

    private void Place(Control control, int x, int y, int width)
    {
        control.Location = new Point(x, y); control.Width = width; Controls.Add(control);
    }

    private void Setting(string text, NumericUpDown box, decimal low, decimal high, decimal value, int decimals, int y)
    {
        Place(new Label { Text = text }, 10, y + 3, 300);
        // Minimum and Maximum are set before Value because NumericUpDown throws if Value falls
        // outside the current range.
        box.Minimum = low; box.Maximum = high; box.DecimalPlaces = decimals; box.Increment = decimals == 0 ? 1 : 0.1m; box.Value = value;
        Place(box, 320, y, 130);
    }

    // Affiche l'etat de la licence : la coupe n'est possible qu'avec une licence valide.
    private void ShowState(LicenseState state)
    {
        licence.Text = "Licence : " + state.Message;
        cut.Enabled = state.Ok;
    }

    private void Start()
    {
        cut.Enabled = false;
        // The settings are read here, on the UI thread, because the worker thread must not touch
        // controls; it changes them only through BeginInvoke.
        double noise = (double)threshold.Value, shortest = (double)minimum.Value, kept = (double)margin.Value;
        Thread worker = new Thread(delegate ()
        {
            try
            {
                Cut(clips, noise, shortest, kept, cutsPath, delegate (int done) { BeginInvoke((MethodInvoker)delegate { progress.Value = done; }); });
                // The window closes only after Cut succeeds; on an exception it stays open, with
                // the bar reset and the button enabled again.
                BeginInvoke((MethodInvoker)Close);
            }
            catch (Exception exc)
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    MessageBox.Show(exc.Message, "SilenceCut", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    progress.Value = 0; cut.Enabled = true;
                });
            }
        });
        worker.IsBackground = true;
        worker.Start();
    }

    // Analyse chaque clip avec ffmpeg et ecrit les morceaux a garder dans le fichier des coupes.
    public static void Cut(List<Clip> clips, double threshold, double minimum, double margin, string cutsPath, Action<int> progress)
    {
        StringBuilder lines = new StringBuilder();
        for (int i = 0; i < clips.Count; i++)
        {
            Clip clip = clips[i];
            List<double[]> pieces = new List<double[]>();
            // from and to bound the current speech span; to starts at the clip's end so speech
            // that runs to the end is kept.
            double from = 0, to = clip.Duration;
            foreach (Match match in Regex.Matches(Silences(clip, threshold, minimum), @"silence_(start|end): (\S+)"))
            {
                double at = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                // In the test, the clip-relative log has silence_start 0.5 and silence_end 1.5:
                // the first gives Keep(0, 0.5) and the second gives Keep(1.5, 2.5).
                if (match.Groups[1].Value == "start") to = at;
                else { Keep(pieces, from, to, margin, clip.Duration); from = at; to = clip.Duration; }
            }
            // Emits the last span; if the last silence has no silence_end, to is still that
            // silence's start.
            Keep(pieces, from, to, margin, clip.Duration);
            foreach (double[] piece in pieces)
                lines.AppendLine(string.Format(CultureInfo.InvariantCulture, "keep\t{0}\t{1}\t{2:0.000}\t{3:0.000}",
                    clip.Track, clip.Index, clip.Start + piece[0], clip.Start + piece[1]));
            progress(i + 1);
        }
        // The file is written only once every clip has passed, so an exception from Silences
        // leaves no cuts file.
        File.WriteAllText(cutsPath, lines.ToString());
    }

    // Garde la parole entre deux silences, elargie de la marge et tenue dans le clip.
    private static void Keep(List<double[]> pieces, double from, double to, double margin, double duration)
    {
        // Skips empty spans, for example when a silence starts at 0 while from is still 0.
        if (to <= from) return;
        from = Math.Max(0, from - margin); to = Math.Min(duration, to + margin);
        // Merges with the previous piece when the widened start reaches its end. With margin 0.1,
        // spans [0,1] and [1.15,2] become [0,1.1], then from 1.05 is at or before 1.1, so the
        // piece becomes [0,2.1].
        if (pieces.Count > 0 && from <= pieces[pieces.Count - 1][1]) pieces[pieces.Count - 1][1] = to;
        else pieces.Add(new double[] { from, to });
    }

    // Journal du filtre silencedetect de ffmpeg sur l'audio du clip.
    private static string Silences(Clip clip, double threshold, double minimum)
    {
        // Uses ffmpeg.exe in the program's folder if it exists, otherwise "ffmpeg" as found on the
        // PATH.
        string ffmpeg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        ProcessStartInfo info = new ProcessStartInfo(File.Exists(ffmpeg) ? ffmpeg : "ffmpeg", string.Format(CultureInfo.InvariantCulture,
            "-hide_banner -nostats -ss {0} -t {1} -i \"{2}\" -vn -af silencedetect=noise={3}dB:d={4} -f null -",
            clip.Start, clip.Duration, clip.Path, threshold, minimum));
        // silencedetect writes to the log on stderr. Reading it to the end before WaitForExit
        // keeps ffmpeg from blocking on a full pipe.
        info.UseShellExecute = false; info.RedirectStandardError = true; info.CreateNoWindow = true;
        Process process;
        // Any failure to start the process is reported as ffmpeg not being found.
        try { process = Process.Start(info); }
        catch { throw new Exception("ffmpeg introuvable : placez ffmpeg.exe à côté de SilenceCut.exe."); }
        string log = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A nonzero exit, such as a missing media file, fails with the clip's path.
        if (process.ExitCode != 0) throw new Exception("Lecture impossible de l'audio : " + clip.Path);
        return log;
    }
}
