using System.Text.Json;

namespace Copilote.Core;

public sealed class SessionJournal : IDisposable
{
    private readonly StreamWriter? _w;
    public string Path { get; }
    public string Error { get; private set; } = "";
    public SessionJournal(string directory)
    {
        Path = System.IO.Path.Combine(directory, $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
        // CreateNew throws if the file already exists, so a journal never appends to or overwrites
        // another session's log; AutoFlush pushes each line to disk as it is written.
        try { Directory.CreateDirectory(directory); _w = new(new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true }; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; }
    }
    /// <summary>
    /// If the file could not be opened, _w is null and events are silently dropped.
    /// </summary>
    public void Write(string type, object data) { try { _w?.WriteLine(JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, type, data })); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; } }
    public void Dispose() => _w?.Dispose();
}
