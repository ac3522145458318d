/*
 * Appends timestamped JSON events, one object per line, to a session file it creates itself. Open
 * and write failures land in Error instead of being thrown.
 */
using System.Text.Json;

namespace Copilote.Core;

public sealed class SessionJournal : IDisposable
{
    private readonly StreamWriter? writer;
    public string Path { get; }
    /// <summary>
    /// Holds the message of the latest open or write failure, or stays empty if none occurred.
    /// </summary>
    public string Error { get; private set; } = "";
    public SessionJournal(string directory)
    {
        // The GUID keeps two sessions started in the same second apart, so CreateNew does not fail
        // on a name clash.
        Path = System.IO.Path.Combine(directory, $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
        // AutoFlush pushes each line to disk as written, and FileShare.Read lets other readers
        // open the file meanwhile.
        try { Directory.CreateDirectory(directory); writer = new(new FileStream(Path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) { AutoFlush = true }; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; }
    }
    /// <summary>
    /// If the file could not be opened, writer is null and events are silently dropped.
    /// </summary>
    public void Write(string type, object data) { try { writer?.WriteLine(JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, type, data })); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Error = ex.Message; } }
    public void Dispose() => writer?.Dispose();
}
