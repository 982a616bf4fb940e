// Stand-in for Godot 4 (see Godot.cs): files and paths, OS/display/audio singletons, HttpRequest, resources, input events.

using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace Godot;

/// <summary>Maps Godot paths to real ones: res:// to the client folder, user:// to the user data folder.</summary>
internal static class GodotPaths
{
    private static string? _res, _user;

    /// <summary>GODOT_RES_DIR, else the `001_client` folder above AppContext.BaseDirectory, else the current directory.</summary>
    public static string ResDir
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("GODOT_RES_DIR");
            return string.IsNullOrEmpty(env) ? _res ??= FindResDir() : Path.GetFullPath(env);
        }
    }

    /// <summary>GODOT_USER_DIR, else $XDG_DATA_HOME (or ~/.local/share)/godot/app_userdata/BlackHatCity; created on use.</summary>
    public static string UserDir
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("GODOT_USER_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                if (string.IsNullOrEmpty(data))
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                dir = _user ??= Path.Combine(data, "godot", "app_userdata", "BlackHatCity");
            }
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string Globalize(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal)) return Path.Combine(ResDir, path["res://".Length..]);
        if (path.StartsWith("user://", StringComparison.Ordinal)) return Path.Combine(UserDir, path["user://".Length..]);
        return path;
    }

    private static string FindResDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "001_client");
            if (Directory.Exists(candidate)) return candidate;
        }
        return Directory.GetCurrentDirectory();
    }
}

public partial class FileAccess : RefCounted
{
    public enum ModeFlags : long { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private static Error _openError;
    private FileStream? _stream;

    private FileAccess(FileStream stream) => _stream = stream;

    /// <summary>Null when the file cannot be opened (GetOpenError tells why), as in Godot.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        var real = GodotPaths.Globalize(path);
        try
        {
            var stream = flags switch
            {
                ModeFlags.Read => new FileStream(real, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite),
                ModeFlags.ReadWrite => new FileStream(real, FileMode.Open, System.IO.FileAccess.ReadWrite),
                _ => new FileStream(real, FileMode.Create, System.IO.FileAccess.ReadWrite),
            };
            _openError = Error.Ok;
            return new FileAccess(stream);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _openError = error is FileNotFoundException or DirectoryNotFoundException ? Error.FileNotFound : Error.FileCantOpen;
            return null!;
        }
    }

    public static Error GetOpenError() => _openError;

    public static bool FileExists(string path) => File.Exists(GodotPaths.Globalize(path));

    /// <summary>The whole file, or an empty array when it cannot be read.</summary>
    public static byte[] GetFileAsBytes(string path)
    {
        try { return File.ReadAllBytes(GodotPaths.Globalize(path)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return System.Array.Empty<byte>();
        }
    }

    /// <summary>The rest of the file from the current position, as UTF-8 text.</summary>
    public string GetAsText(bool skipCr = false)
    {
        if (_stream is null) return "";
        using var reader = new StreamReader(_stream, Encoding.UTF8, true, 4096, leaveOpen: true);
        var text = reader.ReadToEnd();
        return skipCr ? text.Replace("\r", "") : text;
    }

    public bool StoreString(string @string)
    {
        if (_stream is null || !_stream.CanWrite) return false;
        var bytes = Encoding.UTF8.GetBytes(@string ?? "");
        _stream.Write(bytes, 0, bytes.Length);
        return true;
    }

    public void Close()
    {
        _stream?.Dispose();
        _stream = null;
    }

    protected override void Dispose(bool disposing) => Close();
}

public partial class DirAccess : RefCounted
{
    internal DirAccess() { }

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try { Directory.CreateDirectory(GodotPaths.Globalize(path)); return Error.Ok; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Error.CantCreate;
        }
    }

    public static Error RemoveAbsolute(string path)
    {
        var real = GodotPaths.Globalize(path);
        try
        {
            if (File.Exists(real)) File.Delete(real);
            else Directory.Delete(real);
            return Error.Ok;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Error.Failed;
        }
    }
}

public static class ProjectSettings
{
    public static string GlobalizePath(string path) => GodotPaths.Globalize(path);

    /// <summary>Only tells whether the pack file exists; nothing is mounted.</summary>
    public static bool LoadResourcePack(string pack, bool replaceFiles = true, int offset = 0) => File.Exists(GodotPaths.Globalize(pack));
}

public static class OS
{
    /// <summary>
    /// Always returns "Linux" whatever the host is, unlike Godot, where GetName reports the
    /// platform actually running, such as "Windows" or "macOS".
    /// </summary>
    public static string GetName() => "Linux";

    /// <summary>The environment variable's value, or "" when it is not set.</summary>
    public static string GetEnvironment(string variable) => Environment.GetEnvironmentVariable(variable) ?? "";

    /// <summary>Stand-in extra: the URIs given to ShellOpen.</summary>
    public static List<string> ShellOpenLog { get; } = new();

    /// <summary>Prints the URI instead of opening it.</summary>
    public static Error ShellOpen(string uri)
    {
        ShellOpenLog.Add(uri);
        Console.Out.WriteLine("[OS.ShellOpen] " + uri);
        return Error.Ok;
    }
}

public static class DisplayServer
{
    public enum WindowMode : long { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }

    private static WindowMode _mode = WindowMode.Windowed;

    public static WindowMode WindowGetMode(int windowId = 0) => _mode;

    /// <summary>
    /// The mode is only recorded for WindowGetMode to return; no window changes and windowId is
    /// ignored, so every id shares one mode. Godot applies the mode to the real window with that
    /// id.
    /// </summary>
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
}

public static class AudioServer
{
    private static readonly Dictionary<int, float> Volumes = new();

    /// <summary>
    /// Only stores the value; no sound is affected and any bus index is accepted. Godot applies the
    /// volume to the bus and reports an error for an index outside the bus layout.
    /// </summary>
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Volumes[busIdx] = volumeDb;
}

public partial class HttpClient : RefCounted
{
    public enum Method : long { Get = 0, Head = 1, Post = 2, Put = 3, Delete = 4 }
}

/// <summary>
/// Does the real request with System.Net.Http on a worker task. RequestCompleted is raised on the main thread by the
/// next SceneTree.ProcessFrame after the request finished (only while the node is inside the tree).
/// </summary>
public partial class HttpRequest : Node
{
    public enum Result : long
    {
        Success = 0, ChunkedBodySizeMismatch = 1, CantConnect = 2, CantResolve = 3, ConnectionError = 4,
        TlsHandshakeError = 5, NoResponse = 6, BodySizeLimitExceeded = 7, BodyDecompressFailed = 8, RequestFailed = 9,
        DownloadFileCantOpen = 10, DownloadFileWriteError = 11, RedirectLimitReached = 12, Timeout = 13,
    }

    public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);

    /// <summary>
    /// The .NET handler follows up to 8 redirects; past that it returns the last 3xx response,
    /// which Send reports as Success with that status code. Godot's HttpRequest reports
    /// RedirectLimitReached in that case.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Client = new(new HttpClientHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        MaxAutomaticRedirections = 8,
    })
    { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private Task<(long Result, long Code, string[] Headers, byte[] Body)>? _pending;
    private CancellationTokenSource? _cancel;

    /// <summary>Seconds; 0 means no timeout.</summary>
    public double Timeout { get; set; }

    /// <summary>When set, the body is written to this file (res:// and user:// are mapped) and RequestCompleted gets an empty body.</summary>
    public string DownloadFile { get; set; } = "";

    public event RequestCompletedEventHandler? RequestCompleted;

    internal Task? PendingTask => _pending;

    /// <summary>Unconfigured when the node is not in the tree, Busy while a request runs, InvalidParameter for a bad URL.</summary>
    public Error Request(string url, string[]? customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
    {
        if (!IsInsideTree()) return Error.Unconfigured;
        if (_pending is not null) return Error.Busy;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            return Error.InvalidParameter;
        var message = new HttpRequestMessage(new HttpMethod(method.ToString().ToUpperInvariant()), uri);
        string? contentType = null;
        foreach (var header in customHeaders ?? System.Array.Empty<string>())
        {
            var colon = header.IndexOf(':');
            if (colon <= 0) continue;
            var name = header[..colon].Trim();
            var value = header[(colon + 1)..].Trim();
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = value;
            else message.Headers.TryAddWithoutValidation(name, value);
        }
        if (!string.IsNullOrEmpty(requestData) || method is HttpClient.Method.Post or HttpClient.Method.Put)
        {
            message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(requestData ?? ""));
            if (contentType is not null) message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        }
        _cancel = new CancellationTokenSource();
        if (Timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(Timeout));
        _pending = Send(message, DownloadFile.Length > 0 ? GodotPaths.Globalize(DownloadFile) : null, _cancel.Token);
        return Error.Ok;
    }

    public void CancelRequest()
    {
        _cancel?.Cancel();
        _pending = null;
    }

    internal override void OnExitTree() => CancelRequest();

    internal void DeliverIfDone()
    {
        if (_pending is not { IsCompleted: true } done) return;
        _pending = null;
        var (result, code, headers, body) = done.Result;
        Emit("request_completed", result, code, headers, body);
    }

    private static async Task<(long, long, string[], byte[])> Send(HttpRequestMessage message, string? downloadFile, CancellationToken cancel)
    {
        try
        {
            using (message)
            using (var response = await Client.SendAsync(message, cancel).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
                var headers = response.Headers.Concat(response.Content.Headers)
                    .SelectMany(h => h.Value.Select(v => h.Key + ": " + v)).ToArray();
                if (downloadFile is not null)
                {
                    try { await File.WriteAllBytesAsync(downloadFile, body, cancel).ConfigureAwait(false); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        return ((long)Result.DownloadFileCantOpen, (long)response.StatusCode, headers, System.Array.Empty<byte>());
                    }
                    body = System.Array.Empty<byte>();
                }
                return ((long)Result.Success, (long)response.StatusCode, headers, body);
            }
        }
        catch (OperationCanceledException) { return ((long)Result.Timeout, 0, System.Array.Empty<string>(), System.Array.Empty<byte>()); }
        catch (HttpRequestException error)
        {
            var result = error.InnerException switch
            {
                SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain } => Result.CantResolve,
                SocketException => Result.CantConnect,
                AuthenticationException => Result.TlsHandshakeError,
                _ => error.HttpRequestError == HttpRequestError.NameResolutionError ? Result.CantResolve : Result.ConnectionError,
            };
            return ((long)result, 0, System.Array.Empty<string>(), System.Array.Empty<byte>());
        }
        catch (Exception) { return ((long)Result.RequestFailed, 0, System.Array.Empty<string>(), System.Array.Empty<byte>()); }
    }

    internal override bool RaiseSignal(string name, Variant[] args)
    {
        if (name != "request_completed") return base.RaiseSignal(name, args);
        RequestCompleted?.Invoke(Arg(args, 0).AsInt64(), Arg(args, 1).AsInt64(),
            Arg(args, 2).Obj as string[] ?? System.Array.Empty<string>(), Arg(args, 3).Obj as byte[] ?? System.Array.Empty<byte>());
        return true;
    }

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName RequestCompleted = "request_completed";
    }
}

public partial class Texture : Resource { }

public partial class Texture2D : Texture { }

/// <summary>Holds the image it was made from; nothing is uploaded anywhere.</summary>
public partial class ImageTexture : Texture2D
{
    public ImageTexture() { }

    /// <summary>
    /// The image argument is ignored, so even a null image yields a new texture that holds no image
    /// data. Godot returns null and reports an error for a null or empty image.
    /// </summary>
    public static ImageTexture CreateFromImage(Image image) => new();
}

/// <summary>No rasteriser: LoadSvgFromString only checks that the text is an SVG document.</summary>
public partial class Image : Resource
{
    public Image() { }

    public Error LoadSvgFromString(string svgStr, float scale = 1f) =>
        svgStr is not null && svgStr.Contains("<svg", StringComparison.Ordinal) ? Error.Ok : Error.InvalidData;
}

public partial class Font : Resource
{
    internal Font() { }
}

public partial class FontFile : Font
{
    public FontFile() { }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
}

public static class ThemeDB
{
    /// <summary>
    /// Starts as a FontFile whose Data is empty, unlike Godot, where the fallback font is the
    /// engine's built-in default font.
    /// </summary>
    public static Font FallbackFont { get; set; } = new FontFile();
}

public partial class Theme : Resource
{
    private readonly Dictionary<string, object> _items = new();

    public Theme() { }

    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[themeType + "/stylebox/" + name] = texture;

    public void SetColor(StringName name, StringName themeType, Color color) => _items[themeType + "/color/" + name] = color;

    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _items[themeType + "/font_size/" + name] = fontSize;

    public void SetConstant(StringName name, StringName themeType, int constant) => _items[themeType + "/constant/" + name] = constant;
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1f;
    public float ContentMarginTop { get; set; } = -1f;
    public float ContentMarginRight { get; set; } = -1f;
    public float ContentMarginBottom { get; set; } = -1f;
}

public partial class StyleBoxFlat : StyleBox
{
    public StyleBoxFlat() { }

    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
}

public partial class InputEvent : Resource
{
    internal InputEvent() { }
}

public partial class InputEventFromWindow : InputEvent
{
    internal InputEventFromWindow() { }
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    internal InputEventWithModifiers() { }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    internal InputEventMouse() { }

    public Vector2 Position { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public InputEventMouseButton() { }

    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public InputEventMouseMotion() { }

    public Vector2 Relative { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public InputEventKey() { }

    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
}
