// A stand-in, NOT the real services: one small local HTTP server in place of the game's two outside services.
//  - the sign-in service (MainMenuView.AuthBase, written as https://hackercity.example/auth):
//      POST /auth/register  {email, password} -> {ok:true, accountId} | {ok:false, error}
//      POST /auth/login     {email, password} -> {ok:true, token, accountId} | {ok:false, error}
//    Accounts live in memory for the run (plain password, no hashing); the account id is given at registration, the token
//    is new at every login and checked by nothing (the game has no online transport that would use it).
//  - the update server (UpdateChecker.VersionUrl, written as https://update.gamesite.example/version.json):
//      GET /version.json -> the file given by --version-file ({"version","windows","linux"}), 404 if none;
//      GET /NAME         -> the file NAME beside it (e.g. the update package that version.json names).
// Start: dotnet run --project stubs/WebServices -- [--port 8480] [--version-file PATH]
using System.Net;
using System.Text;
using System.Text.Json;

namespace BlackHatCity.WebServices;

public static class WebServicesStandIn
{
    public static void Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var port = int.Parse(Arg("--port") ?? "8480");
        Start(port, Arg("--version-file"));
        Console.WriteLine($"WebServices stand-in: http://127.0.0.1:{port}/auth and http://127.0.0.1:{port}/version.json");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on 127.0.0.1:port on a background thread until the returned listener is stopped.</summary>
    public static HttpListener Start(int port, string? versionFile)
    {
        var accounts = new Dictionary<string, (string Password, string AccountId)>(); // only the listener thread uses it
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; } // stopped
                try
                {
                    var (status, body) = Handle(ctx.Request, accounts, versionFile);
                    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath} -> {status}");
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(body);
                }
                catch (Exception ex) { Console.Error.WriteLine("error: " + ex.Message); }
                finally { ctx.Response.Close(); }
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static (int, byte[]) Handle(HttpListenerRequest req, Dictionary<string, (string Password, string AccountId)> accounts, string? versionFile)
    {
        var path = req.Url!.AbsolutePath;
        if (req.HttpMethod == "GET")
        {
            var file = path == "/version.json" || versionFile is null ? versionFile
                : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(versionFile))!, Path.GetFileName(path));
            return file is not null && File.Exists(file) ? (200, File.ReadAllBytes(file)) : Answer(404, new { ok = false, error = "Nicht gefunden." });
        }
        if (req.HttpMethod != "POST" || path is not ("/auth/register" or "/auth/login"))
            return Answer(404, new { ok = false, error = "Nicht gefunden." });

        string email, password;
        try
        {
            using var doc = JsonDocument.Parse(req.InputStream);
            email = doc.RootElement.GetProperty("email").GetString()!.Trim().ToLowerInvariant();
            password = doc.RootElement.GetProperty("password").GetString()!;
        }
        catch (Exception) { return Answer(400, new { ok = false, error = "Ungültige Anfrage." }); }

        if (path == "/auth/register")
        {
            if (email.Length == 0 || password.Length == 0) return Answer(400, new { ok = false, error = "Name und Passwort angeben." });
            if (accounts.ContainsKey(email)) return Answer(409, new { ok = false, error = "Name bereits registriert." });
            accounts[email] = (password, "acc-" + (accounts.Count + 1));
            return Answer(200, new { ok = true, accountId = accounts[email].AccountId }); // the client logs in right after
        }
        return accounts.TryGetValue(email, out var account) && account.Password == password
            ? Answer(200, new { ok = true, token = Guid.NewGuid().ToString("N"), accountId = account.AccountId })
            : Answer(401, new { ok = false, error = "Name oder Passwort falsch." });
    }

    private static (int, byte[]) Answer(int status, object body) => (status, JsonSerializer.SerializeToUtf8Bytes(body));
}
