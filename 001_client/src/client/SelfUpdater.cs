using System;
using Godot;

namespace BlackHatCity.Client;

/// <summary>
/// Selbst-Update aus dem Hauptmenü: fragt den Update-Server (UpdateChecker) nach dem Paket für diese Plattform und lädt
/// es nach user://update/. Meldet den Stand über Status und jeden Fehler über Failed (das Menü bietet dann die
/// Download-Seite an). Installiert wird nicht: das geladene Paket liegt zum Ausführen bereit.
/// </summary>
public partial class SelfUpdater : Node
{
    private const string UpdateDir = "user://update";

    public event Action<string>? Status;
    public event Action<string>? Failed;

    public void Start()
    {
        Status?.Invoke("Suche Update …");
        var checker = new UpdateChecker();
        AddChild(checker);
        checker.UpToDate += () => Failed?.Invoke("keine neuere Version abrufbar.");
        checker.UpdateAvailable += Download;
        checker.Check();
    }

    private void Download(string version, string url)
    {
        var name = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? System.IO.Path.GetFileName(uri.AbsolutePath) : "";
        if (name.Length == 0)
        {
            Failed?.Invoke("keine Paket-Adresse für diese Plattform.");
            return;
        }

        var target = UpdateDir + "/" + name;
        var http = new HttpRequest { DownloadFile = target };
        AddChild(http);
        http.RequestCompleted += (result, code, _, _) =>
        {
            http.QueueFree();
            if (result == (long)HttpRequest.Result.Success && code == 200)
            {
                Status?.Invoke($"v{version} geladen: {ProjectSettings.GlobalizePath(target)} — Spiel beenden und das Paket ausführen.");
                return;
            }
            DirAccess.RemoveAbsolute(target); // keine halbe oder falsche Datei liegen lassen
            Failed?.Invoke(result != (long)HttpRequest.Result.Success ? $"Download fehlgeschlagen (Fehler {result})." : $"Download fehlgeschlagen (HTTP {code}).");
        };
        Status?.Invoke($"Lade v{version} …");
        if (DirAccess.MakeDirRecursiveAbsolute(UpdateDir) != Error.Ok || http.Request(url) != Error.Ok)
        {
            http.QueueFree();
            Failed?.Invoke("Download konnte nicht starten.");
        }
    }
}
