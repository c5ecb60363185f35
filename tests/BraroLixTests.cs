/*
 * These tests check the profile installer end to end. Each builds throwaway folders and runs the
 * public InstallProfile, or the private ProfileRoot and Apply through reflection. It then reads
 * the JSON files back to check the written fields, how they merge with existing settings, reruns,
 * and aborts on bad input. Tests that need a different local-data folder swap XDG_DATA_HOME only
 * for the length of a callback and restore the old value in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// One class, so the tests that move XDG_DATA_HOME never run side by side.
public class BraroLixTests
{
    const string Id = "8d505a2b-a73f-46ad-80cc-a26be49e9105";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// JSON arrays come back as object[] and objects as Dictionary&lt;string, object&gt;, which is
    /// why the tests cast entries that way.
    /// </summary>
    static Dictionary<string, object> Load(string path) { return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(path)); }
    /// <summary>
    /// Each call returns a new, empty, uniquely named temp folder, and nothing here deletes it.
    /// </summary>
    static string Scratch() { var d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    static object Call(string name, params object[] args)
    {
        // Unwrapping the reflection wrapper lets Assert.Throws<IOException> see the installer's
        // own exception type instead of TargetInvocationException.
        try { return typeof(BraroLix).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    // Runs body with LocalApplicationData at a scratch folder, which Mono reads from XDG_DATA_HOME.
    static void WithLocalData(Action<string> body)
    {
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME"); var local = Scratch();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        try { body(local); } finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }

    [Fact]
    public void ConfigureWritesProfileKeepsOtherSettingsAndRerunsWithoutDuplicates()
    {
        var root = Scratch(); var lib = Path.Combine(root, "configLibrary"); Directory.CreateDirectory(lib);
        var metaPath = Path.Combine(lib, "_meta.json"); var profilePath = Path.Combine(lib, Id + ".json");
        // The existing entry is already applied, so the test can check that the new entry is
        // appended after it and that appliedId moves to the new id.
        File.WriteAllText(metaPath, "{\"entries\":[{\"id\":\"outro\",\"name\":\"Outro\"}],\"appliedId\":\"outro\"}");
        // The extra key must survive while deploymentMode alone changes from 1p to 3p.
        File.WriteAllText(Path.Combine(root, "claude_desktop_config.json"), "{\"deploymentMode\":\"1p\",\"tema\":\"escuro\"}");
        BraroLix.InstallProfile(root, "chave-1");
        var profile = Load(profilePath);
        Assert.Equal("gateway", profile["inferenceProvider"]); Assert.Equal("static", profile["inferenceCredentialKind"]);
        Assert.Equal("bearer", profile["inferenceGatewayAuthScheme"]); Assert.Equal(true, profile["modelPrefer1mContext"]);
        Assert.Equal("https://brarolix.example", profile["inferenceGatewayBaseUrl"]); Assert.Equal("chave-1", profile["inferenceGatewayApiKey"]);
        var meta = Load(metaPath);
        Assert.Equal(new[] { "outro", Id }, ((object[])meta["entries"]).Cast<Dictionary<string, object>>().Select(e => e["id"]));
        Assert.Equal(Id, meta["appliedId"]);
        var desktop = Load(Path.Combine(root, "claude_desktop_config.json"));
        Assert.Equal("3p", desktop["deploymentMode"]); Assert.Equal("escuro", desktop["tema"]);

        // The rerun with a new key must keep exactly one entry for this id and overwrite the
        // stored key. It must also leave no .tmp file in any subfolder.
        BraroLix.InstallProfile(root, "chave-2");
        Assert.Single(((object[])Load(metaPath)["entries"]).Cast<Dictionary<string, object>>(), e => Id.Equals(e["id"]));
        Assert.Equal("chave-2", Load(profilePath)["inferenceGatewayApiKey"]);
        Assert.Empty(Directory.GetFiles(root, "*.tmp", SearchOption.AllDirectories));
    }

    [Fact]
    public void UnexpectedMetaFileAbortsBeforeAnyWrite()
    {
        var root = Scratch(); var lib = Path.Combine(root, "configLibrary"); Directory.CreateDirectory(lib);
        // A JSON array where an object is expected must raise an IOException naming the file,
        // before the profile file is created.
        File.WriteAllText(Path.Combine(lib, "_meta.json"), "[1,2]");
        var e = Assert.Throws<IOException>(() => BraroLix.InstallProfile(root, "chave"));
        Assert.Contains("_meta.json", e.Message);
        Assert.False(File.Exists(Path.Combine(lib, Id + ".json")));
    }

    [Fact]
    public void ProfileRootFallsBackThenPicksMostRecentlyConfigured()
    {
        WithLocalData(local =>
        {
            var plain = Path.Combine(local, "Claude-3p");
            // When no candidate folder holds a configLibrary, ProfileRoot falls back to this plain
            // path.
            Assert.Equal(plain, Call("ProfileRoot"));
            var packaged = Path.Combine(local, "Packages", "AnthropicPBC.Claude_abc", "LocalCache", "Local", "Claude-3p");
            foreach (var root in new[] { plain, packaged }) { Directory.CreateDirectory(Path.Combine(root, "configLibrary")); File.WriteAllText(Path.Combine(root, "configLibrary", "_meta.json"), "{}"); }
            // Backdating the plain folder's meta file by a day makes the packaged folder the more
            // recently configured one.
            File.SetLastWriteTimeUtc(Path.Combine(plain, "configLibrary", "_meta.json"), DateTime.UtcNow.AddDays(-1));
            // Swapping backslashes for slashes before GetFullPath lets the comparison ignore
            // separator style.
            Assert.Equal(Path.GetFullPath(packaged), Path.GetFullPath(((string)Call("ProfileRoot")).Replace('\\', '/')));
        });
    }

    [Fact]
    public void SecondConfiguratorFailsAtOnceAndWritesNothing()
    {
        WithLocalData(local =>
        {
            using (var held = new ManualResetEvent(false)) using (var done = new ManualResetEvent(false))
            {
                // The other thread owns the named mutex until done is signalled. held makes Apply
                // run only once that ownership is certain.
                var other = new Thread(() => { using (var m = new Mutex(true, @"Local\BraroLix-Configurar-v2")) { held.Set(); done.WaitOne(); m.ReleaseMutex(); } });
                other.Start(); held.WaitOne();
                // The finally block releases the other thread even when the assertion fails, so
                // the mutex is freed and Join returns.
                try { Assert.Equal("Outro configurador está em execução.", Assert.Throws<IOException>(() => Call("Apply", "chave")).Message); }
                finally { done.Set(); other.Join(); }
            }
            // An empty local-data folder shows that the refused Apply wrote nothing.
            Assert.Empty(Directory.GetFileSystemEntries(local));
        });
    }
}
