/*
 * Compares the installed game's version, read from a bundled text file, with a remote JSON
 * manifest and reports the outcome through one of two events. Check starts an asynchronous HTTP
 * request on a child node, and OnCompleted parses the response, compares the versions with IsNewer
 * and picks the platform's download link. Failed request starts, non-200 status codes, non-object
 * JSON and exceptions all end in UpToDate.
 */
using System;
using System.Linq;
using System.Net;
using Godot;
using Godot.Collections;

namespace BlackHatCity.Client;

/// <summary>
/// Prüft eine version.json auf dem Update-Server gegen version.txt der installierten Spielinstanz.
///
/// version.json-Format: {"version":"0.2.0","windows":"<downloadUrl>","linux":"<downloadUrl>"}
/// </summary>
public partial class UpdateChecker : Node
{
    // Update-Domain; version.json liegt auf dieser Subdomain.
    public static string VersionUrl => OS.GetEnvironment("HACKERCITY_UPDATE_URL") is { Length: > 0 } url ? url : "https://update.gamesite.example/version.json";
    public const string DownloadPage = "https://gamesite.example";

    /// <summary>Emittiert (neueVersion, downloadUrl), wenn ein Update verfügbar ist.</summary>
    public event Action<string, string>? UpdateAvailable;
    public event Action? UpToDate;

    public static string LocalVersion()
    {
        try
        {
            using var f = FileAccess.Open("res://version.txt", FileAccess.ModeFlags.Read);
            // A missing file gives a null handle and yields "0.0.0", so any remote version with a
            // non-zero part then counts as newer.
            return f != null ? f.GetAsText().Trim() : "0.0.0";
        }
        catch
        {
            return "0.0.0";
        }
    }

    public void Check()
    {
        var http = new HttpRequest { Timeout = 8 };
        AddChild(http);
        // Adapts the signal signature: the result and the headers are discarded, and the response
        // code is narrowed to int.
        void Completed(long _, long code, string[] __, byte[] body) => OnCompleted((int)code, body);
        http.RequestCompleted += Completed;
        if (http.Request(VersionUrl) != Godot.Error.Ok) UpToDate?.Invoke(); // z.B. kein Netz
    }

    private void OnCompleted(int code, byte[] body)
    {
        if (code != (int)HttpStatusCode.OK) { UpToDate?.Invoke(); return; }
        try
        {
            var json = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
            if (json.VariantType != Variant.Type.Dictionary) { UpToDate?.Invoke(); return; }
            var d = json.AsGodotDictionary();
            var remote = d.TryGetValue("version", out var rv) ? rv.AsString() : "0.0.0";

            // Example: remote "0.2.0" against local "0.1.9" returns true at the minor part, so an
            // update is announced.
            if (!IsNewer(remote, LocalVersion())) { UpToDate?.Invoke(); return; }

            // Every OS other than Windows, macOS included, reads the "linux" entry.
            var key = OS.GetName() == "Windows" ? "windows" : "linux";
            // A missing platform entry falls back to the general download page constant.
            var url = d.TryGetValue(key, out var uv) ? uv.AsString() : DownloadPage;
            UpdateAvailable?.Invoke(remote, url);
        }
        catch { UpToDate?.Invoke(); }
    }

    /// <summary>Numerischer SemVer-Vergleich: true wenn remote &gt; local.</summary>
    public static bool IsNewer(string remote, string local)
    {
        var a = Parse(remote);
        var b = Parse(local);
        // Compares major, minor and patch in that order; fully equal versions return false.
        for (var i = 0; i < 3; i++)
        {
            if (a[i] > b[i]) return true;
            if (a[i] < b[i]) return false;
        }
        return false;
    }

    private static int[] Parse(string version)
    {
        // Example: "v1.2.3-beta" splits into 1, 2, 3 and "beta", and only the first three are
        // read. A part like "3rc1" keeps its leading digits as 3, a part without leading digits
        // stays 0, and "1.2" becomes [1, 2, 0].
        var parts = version.TrimStart('v', 'V').Split('.', '-');
        var nums = new int[3];
        for (var i = 0; i < 3 && i < parts.Length; i++)
            int.TryParse(new string(parts[i].TakeWhile(char.IsDigit).ToArray()), out nums[i]);
        return nums;
    }
}
