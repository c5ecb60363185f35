/*
 * A Windows Forms dialog collects a gateway API key and writes it into a per-user Claude Desktop
 * third-party profile. The button handler in Main checks the key, Apply holds a named mutex so
 * only one instance configures at a time, ProfileRoot picks the profile folder, and InstallProfile
 * merges fixed settings into three JSON files through Read and Save. Keys already present in those
 * files are kept unless InstallProfile sets them. Each file is written to a temporary sibling
 * first and then swapped in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public class BraroLix
{
    /// <summary>
    /// Id names both the profile file and its meta entry, so running again updates the same profile
    /// instead of adding another.
    /// </summary>
    private const string Id = "8d505a2b-a73f-46ad-80cc-a26be49e9105";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// A missing file yields an empty dictionary, so a first install starts from nothing. JSON
    /// whose top level is not an object, such as an array, raises IOException, which the click
    /// handler shows to the user.
    /// </summary>
    private static Dictionary<string, object> Read(string path)
    {
        if (!File.Exists(path)) return new Dictionary<string, object>();
        var value = Json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
        if (value == null) throw new IOException("Formato inesperado em " + Path.GetFileName(path));
        return value;
    }

    private static void Save(string path, object data)
    {
        // The GUID-named temp file means a failure while serializing or writing leaves the
        // existing file untouched. The finally block removes the temp file whenever the swap did
        // not consume it.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, Json.Serialize(data));
            // File.Replace needs the destination to exist, so a first save uses Move.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    private static string ProfileRoot()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roots = new List<string> { Path.Combine(local, "Claude-3p") };
        var packages = Path.Combine(local, "Packages");
        if (Directory.Exists(packages))
            foreach (var package in Directory.GetDirectories(packages))
                if (Regex.IsMatch(Path.GetFileName(package), "^(AnthropicPBC\\.)?Claude_", RegexOptions.IgnoreCase))
                    roots.Add(Path.Combine(package, "LocalCache\\Local\\Claude-3p"));
        // Among the candidate roots that exist, the one whose configLibrary\_meta.json was written
        // most recently wins. A missing meta file reports the earliest possible time, so such
        // roots sort last. With no existing root, the unpackaged path is used and InstallProfile
        // creates it.
        return roots.Where(p => Directory.Exists(p)).OrderByDescending(p => File.GetLastWriteTimeUtc(Path.Combine(p, "configLibrary\\_meta.json"))).FirstOrDefault() ?? Path.Combine(local, "Claude-3p");
    }

    public static void InstallProfile(string root, string secret)
    {
        var configLibrary = Path.Combine(root, "configLibrary");
        Directory.CreateDirectory(configLibrary);
        var meta = Path.Combine(configLibrary, "_meta.json");
        var desktop = Path.Combine(root, "claude_desktop_config.json");
        var profile = Path.Combine(configLibrary, Id + ".json");
        var metaConfig = Read(meta); var desktopConfig = Read(desktop); var profileConfig = Read(profile);
        // JavaScriptSerializer returns JSON arrays as object[]. An "entries" value of any other
        // type makes the cast throw, and the handler reports that error.
        var entries = metaConfig.ContainsKey("entries") ? ((object[])metaConfig["entries"]).ToList() : new List<object>();
        // An entry is added only when no entry has this id, so reruns never duplicate it and an
        // existing entry's name is left as is.
        if (!entries.OfType<Dictionary<string, object>>().Any(e => e.ContainsKey("id") && object.Equals(e["id"], Id)))
            entries.Add(new Dictionary<string, object> { {"id", Id}, {"name", "BraroLix"} });
        metaConfig["entries"] = entries; metaConfig["appliedId"] = Id;
        desktopConfig["deploymentMode"] = "3p";
        profileConfig["inferenceProvider"] = "gateway";
        profileConfig["inferenceCredentialKind"] = "static";
        profileConfig["inferenceGatewayAuthScheme"] = "bearer";
        profileConfig["modelPrefer1mContext"] = true;
        profileConfig["inferenceGatewayBaseUrl"] = "https://brarolix.example";
        profileConfig["inferenceGatewayApiKey"] = secret;
        // The three saves are independent. If one fails, the files saved before it stay written.
        Save(profile, profileConfig); Save(meta, metaConfig); Save(desktop, desktopConfig);
    }

    private static void Apply(string secret)
    {
        // The mutex is named in the Local\ namespace, so it is per session. WaitOne(0) does not
        // wait, so a second instance fails at once instead of blocking.
        using (var mutex = new Mutex(false, @"Local\BraroLix-Configurar-v2"))
        {
            if (!mutex.WaitOne(0)) throw new IOException("Outro configurador está em execução.");
            try { InstallProfile(ProfileRoot(), secret); } finally { mutex.ReleaseMutex(); }
        }
    }

    [STAThread]
    public static void Main()
    {
        Application.EnableVisualStyles();
        using (var form = new Form { Text = "BraroLix 2 | Claude Desktop", ClientSize = new Size(470, 245), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, Font = new Font("Segoe UI", 10) })
        {
            var input = new TextBox { UseSystemPasswordChar = true, Width = 423, Location = new Point(24, 124) };
            var button = new Button { Text = "Configurar Claude Desktop", Location = new Point(24, 178), Size = new Size(423, 42) };
            form.Controls.Add(new Label { Text = "Conectar ao gateway BraroLix", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(20, 15) });
            form.Controls.Add(new Label { Text = "Claude Desktop  •  https://brarolix.example", AutoSize = true, Location = new Point(22, 54) });
            form.Controls.Add(new Label { Text = "Chave de API do gateway", AutoSize = true, Location = new Point(22, 98) });
            form.Controls.Add(input); form.Controls.Add(button); form.AcceptButton = button;
            button.Click += delegate {
                var token = input.Text.Trim();
                // The trimmed key is rejected when it is empty, equals one of two fixed literals,
                // or still contains whitespace or a control character. In that case focus returns
                // to the box.
                if (token.Length == 0 || token == "[redacted]" || token == "SUA_CHAVE_AQUI" || token.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))) { MessageBox.Show(form, "Cole a chave de API emitida pela BraroLix."); input.Focus(); return; }
                // On success the box is cleared and the form closes. Any exception leaves the form
                // open with the message shown.
                try { Apply(token); input.Clear(); MessageBox.Show(form, "Configuração salva para este usuário. Encerre o Claude Desktop pelo ícone ao lado do relógio e abra novamente."); form.Close(); }
                catch (Exception ex) { MessageBox.Show(form, "Não foi possível aplicar a configuração. " + ex.Message); }
            };
            Application.Run(form);
        }
    }
}
