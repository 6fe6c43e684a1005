/*
 * NUnit tests that call MainForm.Cut on an audio file made with ffmpeg and on a missing file. They
 * also run SilenceCut.exe and the setup programs under mono and check exit codes, messages and
 * extracted files, and check the licence messages, including a refusal from a local stub server.
 * Paths are built from the repository root, and scratch files go in build/tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using NUnit.Framework;

// Lances par `make test` sous xvfb-run, sur build/SilenceCutTests.dll.
[TestFixture]
internal class SilenceCutTests
{
    /// <summary>
    /// The test assembly sits in build/, so two GetDirectoryName calls give the repository root.
    /// </summary>
    private static string Root = Path.GetDirectoryName(Path.GetDirectoryName(typeof(SilenceCutTests).Assembly.Location));

    private static string Temp(string name)
    {
        string dir = Build("tests");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }

    private static string Build(string name)
    {
        return Path.Combine(Root, "build", name);
    }

    private static Process Run(string file, params string[] arguments)
    {
        // Each argument is wrapped in double quotes so paths with spaces stay a single argument.
        ProcessStartInfo info = new ProcessStartInfo(file, "\"" + string.Join("\" \"", arguments) + "\"");
        info.UseShellExecute = false; info.RedirectStandardError = true;
        info.EnvironmentVariables["SILENCECUT_HEADLESS"] = "1";
        Process process = Process.Start(info);
        process.WaitForExit();
        return process;
    }

    [Test]
    public void CutKeepsSpeechWithMargin()
    {
        string wav = Temp("tone-silence-tone.wav"), cuts = Temp("cuts.txt");
        // Makes a 3 s WAV: a sine tone except for silence between 1 and 2 s.
        Assert.AreEqual(0, Run("ffmpeg", "-y", "-loglevel", "error", "-f", "lavfi", "-i", "aevalsrc='if(between(t,1,2),0,sin(880*PI*t))':d=3:s=44100", wav).ExitCode);
        // Kept pieces of 0 to 0.6 and 1.4 to 2.5 within the clip, plus Start 0.5, give the two
        // expected lines.
        Clip clip = new Clip { Track = 2, Index = 1, Start = 0.5, Duration = 2.5, Path = wav };
        List<int> done = new List<int>();
        MainForm.Cut(new List<Clip> { clip }, -40, 0.5, 0.1, cuts, done.Add);
        Assert.AreEqual(new string[] { "keep\t2\t1\t0.500\t1.100", "keep\t2\t1\t1.900\t3.000" }, File.ReadAllLines(cuts));
        // A single clip gives exactly one progress call, with 1.
        Assert.AreEqual(new int[] { 1 }, done.ToArray());
    }

    [Test]
    public void CutFailsOnUnreadableMediaWithoutWritingCuts()
    {
        string cuts = Temp("no-cuts.txt");
        // The file is deleted first so the last assertion proves Cut wrote nothing.
        File.Delete(cuts);
        Clip clip = new Clip { Track = 1, Start = 0, Duration = 1, Path = Temp("missing.wav") };
        Exception error = Assert.Throws<Exception>(delegate { MainForm.Cut(new List<Clip> { clip }, -40, 0.5, 0.1, cuts, delegate (int done) { }); });
        StringAssert.StartsWith("Lecture impossible", error.Message);
        Assert.IsFalse(File.Exists(cuts));
    }

    [Test]
    public void MainRefusesWrongArgumentsAndEmptyClips()
    {
        string empty = Temp("empty-clips.txt");
        File.WriteAllText(empty, "name\tVide\n");
        // A single argument must fail with exit code 1 and a hint to launch from DaVinci Resolve.
        Process wrong = Run("mono", Build("SilenceCut.exe"), "one-argument");
        Assert.AreEqual(1, wrong.ExitCode);
        StringAssert.Contains("Lancez SilenceCut depuis DaVinci Resolve", wrong.StandardError.ReadToEnd());
        // A clips file with only a name line must fail with "Aucun clip à analyser."
        Process none = Run("mono", Build("SilenceCut.exe"), empty, Temp("cuts.txt"));
        Assert.AreEqual(1, none.ExitCode);
        StringAssert.EndsWith("Aucun clip à analyser.", none.StandardError.ReadToEnd().Trim());
    }

    [TestCase("SilenceCut-Setup.exe", "SilenceCut.lua")]
    [TestCase("SilenceProCut-Setup.exe", "SilenceProCut.lua")]
    public void InstallerExtractsItsResourcesWhole(string setup, string script)
    {
        string dir = Temp(setup + "-extract");
        // Both installers must extract the same SilenceCut.exe under app and the same Lua source
        // under menu, each with its own script name.
        Assert.AreEqual(0, Run("mono", Build(setup), "/extract", dir).ExitCode);
        Assert.AreEqual(File.ReadAllBytes(Build("SilenceCut.exe")), File.ReadAllBytes(Path.Combine(dir, "app", "SilenceCut.exe")));
        Assert.AreEqual(File.ReadAllBytes(Path.Combine(Root, "src", "SilenceCut", "SilenceCut.lua")), File.ReadAllBytes(Path.Combine(dir, "menu", script)));
    }

    [Test]
    public void LicenseRefusesEmptyKeyAndReleaseWithoutKey()
    {
        // A key of only spaces is refused. Release without a saved key returns a state that is not
        // Ok.
        Assert.AreEqual("Saisissez votre clé de licence.", License.Activate("  ").Message);
        LicenseState release = License.Release();
        Assert.IsFalse(release.Ok);
        Assert.AreEqual("Aucune clé sur cet ordinateur.", release.Message);
    }

    [Test]
    public void ActivateReturnsTheServerRefusal()
    {
        Uri server = new Uri(Environment.GetEnvironmentVariable("SILENCECUT_SERVER"));
        Assert.AreEqual("127.0.0.1", server.Host);
        Process stub = Process.Start("python3", "\"" + Path.Combine(Root, "stubs", "licence-server.py") + "\" " + server.Port);
        try
        {
            // Polls up to 50 times, 100 ms apart (about 5 s), until the stub accepts a connection.
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient(server.Host, server.Port).Close(); break; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            LicenseState state = License.Activate("abcd-1234");
            Assert.IsFalse(state.Ok);
            Assert.AreEqual("Clé inconnue ou abonnement expiré.", state.Message);
        }
        finally { stub.Kill(); }
    }
}
