/*
 * Reads a clip list exported from DaVinci Resolve and opens the main window on it, and also
 * manages a subscription licence checked against a remote server. Main has two modes: "--message"
 * shows a UTF-8 text file in a message box, and any other pair of arguments parses a tab-separated
 * file into Clip objects for MainForm. License keeps a key and a signed token in a JSON file under
 * AppData. Check, Activate and Release post the device hash and key to the server. Accept verifies
 * each returned token through Read and stores it. Check falls back to the stored token when the
 * server cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Threading;
using Microsoft.Win32;
using System.Net;
using System.Security.Cryptography;
using System.Globalization;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // In headless mode (SILENCECUT_HEADLESS set to "1") this mode exits with 0 without
            // showing anything.
            if (args.Length == 2 && args[0] == "--message")
            {
                if (Environment.GetEnvironmentVariable("SILENCECUT_HEADLESS") == "1") return 0;
                MessageBox.Show(File.ReadAllText(args[1], Encoding.UTF8), "SilenceCut", MessageBoxButtons.OK,
                    MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                return 0;
            }
            // The first argument is the clip list path; the second is passed unchanged to
            // MainForm.
            if (args.Length != 2) throw new Exception("Lancez SilenceCut depuis DaVinci Resolve : Espace de travail > Scripts > SilenceCut.");
            string name = ""; List<Clip> clips = new List<Clip>(); Dictionary<int, int> count = new Dictionary<int, int>();
            // Rows are tab-separated and the first cell picks the kind; rows of any other kind are
            // skipped. A "clip" row with fewer than five cells or a bad number throws, which is
            // caught below and gives exit code 1.
            foreach (string rawLine in File.ReadAllLines(args[0], Encoding.UTF8))
            {
                string[] cells = rawLine.Split('\t');
                if (cells[0] == "name") name = cells[1];
                else if (cells[0] == "clip")
                {
                    Clip item = new Clip();
                    // Invariant culture makes "12.5" parse the same on a French-locale system.
                    item.Track = int.Parse(cells[1]); item.Start = double.Parse(cells[2], CultureInfo.InvariantCulture);
                    item.Duration = double.Parse(cells[3], CultureInfo.InvariantCulture); item.Path = cells[4];
                    // Index is the clip's position among clips of the same track, in file order:
                    // tracks 1, 2, 1 give indexes 0, 0, 1.
                    if (!count.ContainsKey(item.Track)) count[item.Track] = 0;
                    item.Index = count[item.Track]++; clips.Add(item);
                }
            }
            if (clips.Count == 0) throw new Exception("Aucun clip à analyser.");
            Application.Run(new MainForm(name, clips, args[1]));
            return 0;
        }
        catch (Exception exc)
        {
            // The exit code is 1 whether the error goes to stderr or to a message box.
            if (Environment.GetEnvironmentVariable("SILENCECUT_HEADLESS") == "1") Console.Error.WriteLine(exc.Message);
            else MessageBox.Show(exc.Message, "SilenceCut", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

/// <summary>
/// Produced only by Read (Ok true) and Refused (Ok false). Until is in seconds since the Unix
/// epoch, taken from the token's "until" claim.
/// </summary>
internal class LicenseState
{
    public bool Ok;
    public double Until;
    public string Message;
}

internal static class License
{
    // Serveur. Cle publique RSA : seule la cle privee du serveur peut fabriquer un acces.
    private static string Server = Environment.GetEnvironmentVariable("SILENCECUT_SERVER") ?? "https://silencecut-licences.example";
    /// <summary>
    /// Modulus and exponent are base64url text, decoded by FromBase64Url when Read imports them.
    /// </summary>
    private static string PublicN = "qBpx_qLUhf_j5L-6pHxZTKfR26_gcmncUz9EtVijYMj_n_Ub25-l4eQi0E-mGg7pzWcZGBlhs1DYHXPGsYtfEGQuTrsrLfWY0ZnmUiNVVtqu9cS_i1Zasv9TDJZMIRVj5pI2XeM-1wCbGrVLBb2aR5r3dxFOxdQD2-b5FMVcUWpuRD3Q8IBPJvrjiDks7f0Pusp68y9foycf2jtFzrTLzokQFWY79WotA5CrfCqm9uNO6mdyUnAKHc5rBlAzYbP89-62ZGeIFyLhlbjADXFT9ruzEMJOx1cwr6cB-hA-bcIWgDkTURTpiMs4NCaXxKYDdLaLthEL4KzM742jJqtGUQ";
    private static string PublicE = "AQAB";
    /// <summary>
    /// The file at FilePath holds a JSON object with "key" and "token" strings.
    /// </summary>
    private static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SilenceCut-Licence");
    private static string FilePath { get { return Path.Combine(Folder, "licence.json"); } }

    // Identifiant stable de la machine, sous forme de hachage.
    private static string DeviceId()
    {
        // Any registry failure, including a missing key or value, leaves guid null and falls back
        // to machine and user name.
        string guid = null;
        try
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                guid = (string)key.GetValue("MachineGuid");
        }
        catch { }
        if (guid == null) guid = Environment.MachineName + "|" + Environment.UserName;
        // The result is 64 lowercase hex characters of SHA-256. It is sent as "device" and must
        // equal the token's "d" claim.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("silencecut|" + guid.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
    }

    private static Dictionary<string, object> Parse(string json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

    /// <summary>
    /// Missing or null entries give "". A JSON true becomes "True", which is why callers compare
    /// "ok" to "True".
    /// </summary>
    private static string Text(Dictionary<string, object> data, string name)
    {
        if (data == null || !data.ContainsKey(name) || data[name] == null) return "";
        return Convert.ToString(data[name], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing file or bad JSON gives an empty dictionary, so the saved key and token read as "".
    /// </summary>
    private static Dictionary<string, object> Load()
    {
        try { return Parse(File.ReadAllText(FilePath)); }
        catch { return new Dictionary<string, object>(); }
    }

    /// <summary>
    /// Overwrites the whole file. Passing empty strings clears the licence.
    /// </summary>
    private static void Store(string key, string token)
    {
        Directory.CreateDirectory(Folder);
        Dictionary<string, string> data = new Dictionary<string, string>();
        data["key"] = key;
        data["token"] = token;
        File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(data));
    }

    public static string SavedKey()
    {
        return Text(Load(), "key");
    }

    /// <summary>
    /// GetResponse throws on timeout (8 s) or an error HTTP status, so callers must catch.
    /// </summary>
    private static Dictionary<string, object> Post(string action, string key)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        Dictionary<string, string> payload = new Dictionary<string, string>();
        payload["device"] = DeviceId();
        payload["key"] = key;
        byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Server + "/v1/" + action);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.Timeout = 8000;
        using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
        using (WebResponse response = request.GetResponse())
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            return Parse(reader.ReadToEnd());
    }

    private static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4: length 6 gets (4 - 2) % 4 = 2 '=' characters, and length 8 gets
        // none.
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }

    private static double Now()
    {
        // Same scale as the token's "until" and "iat" claims.
        return (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
    }

    // Verifie la signature RSA du jeton, l'appareil et l'expiration.
    private static LicenseState Read(string token, bool offline)
    {
        try
        {
            // The token is "payload.signature", both base64url. The signature covers the ASCII
            // bytes of the payload text as sent.
            string[] parts = token.Split('.');
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = FromBase64Url(PublicN), Exponent = FromBase64Url(PublicE) });
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), "SHA256", FromBase64Url(parts[1]))) return null;
            }
            Dictionary<string, object> d = Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
            double until = Convert.ToDouble(d["until"], CultureInfo.InvariantCulture);
            double issued = Convert.ToDouble(d["iat"], CultureInfo.InvariantCulture);
            // "iat" may be at most one day (86400 s) ahead of the local clock. Only "until"
            // decides validity; "exp" just sets the date shown.
            if (Text(d, "d") != DeviceId() || until <= Now() || issued > Now() + 86400) return null;
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime end = epoch.AddSeconds(Convert.ToDouble(d["exp"], CultureInfo.InvariantCulture));
            string message = end.ToLocalTime().ToString("dd/MM/yyyy");
            string plan = Text(d, "p");
            LicenseState state = new LicenseState();
            state.Ok = true;
            state.Until = until;
            state.Message = (plan == "essai" ? "Essai gratuit jusqu'au " + message : "Abonnement " + plan + " actif jusqu'au " + message) + (offline ? " (hors ligne)" : "");
            return state;
        }
        catch { return null; }
    }

    private static LicenseState Refused(string message)
    {
        LicenseState state = new LicenseState();
        state.Ok = false; state.Message = message; return state;
    }

    /// <summary>
    /// The key is always stored, but the token only when it verifies. A refused check therefore
    /// wipes the offline token.
    /// </summary>
    private static LicenseState Accept(Dictionary<string, object> response, string key)
    {
        bool ok = Text(response, "ok") == "True";
        LicenseState state = ok ? Read(Text(response, "token"), false) : null;
        Store(key, state == null ? "" : Text(response, "token"));
        if (state != null) return state;
        string error = Text(response, "message");
        return Refused(error == "" ? "Licence refusée." : error);
    }

    // Verifie le statut aupres du serveur.
    public static LicenseState Check()
    {
        Dictionary<string, object> saved = Load();
        string key = Text(saved, "key");
        // Any exception, including network errors, HTTP errors, bad JSON or a failing Store in
        // Accept, falls back to the stored token marked offline.
        try { return Accept(Post("check", key), key); }
        catch
        {
            LicenseState offline = Read(Text(saved, "token"), true);
            return offline ?? Refused("Connexion Internet nécessaire pour vérifier votre abonnement.");
        }
    }

    public static LicenseState Activate(string key)
    {
        // The key is normalised before it is sent and stored, so " abc " and "ABC" are the same
        // key.
        key = key.Trim().ToUpperInvariant();
        if (key == "") return Refused("Saisissez votre clé de licence.");
        try
        {
            Dictionary<string, object> response = Post("activate", key);
            // A server refusal here leaves the stored file untouched, unlike Check, which goes
            // through Accept.
            if (Text(response, "ok") != "True") return Refused(Text(response, "message"));
            return Accept(response, key);
        }
        catch { return Refused("Impossible de joindre le serveur de licences."); }
    }

    public static LicenseState Release()
    {
        string key = SavedKey();
        if (key == "") return Refused("Aucune clé sur cet ordinateur.");
        try
        {
            Dictionary<string, object> response = Post("release", key);
            if (Text(response, "ok") != "True") return Refused(Text(response, "message"));
            // The local file is cleared only after the server confirms. Success is reported with
            // Ok false, so callers see the machine as unlicensed.
            Store("", "");
            return Refused("Ordinateur libéré : la clé peut être activée ailleurs.");
        }
        catch { return Refused("Impossible de joindre le serveur de licences."); }
    }
}
