/*
 * Keeps one shared error logger. Messages written before Initialize, or after Shutdown, go to
 * standard error. Between those calls they are appended to jalvitec.log in a Jalvitec\logs folder
 * under the user's application data directory.
 */
namespace Jalvitec.UI.Services;

public static class LoggerBootstrap
{
    // Usable before Initialize: until then messages go to standard error only.
    public static FileLogger Log { get; } = new();

    public static void Initialize() => Log.Open(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalvitec", "logs", "jalvitec.log"));

    public static void Shutdown() => Log.Close();
}

public sealed class FileLogger
{
    private readonly object _lock = new();
    private StreamWriter? _writer;

    public void Open(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // AutoFlush pushes each line to the file as it is written, so entries do not wait in the
        // buffer for Close.
        lock (_lock) _writer = new StreamWriter(path, append: true) { AutoFlush = true };
    }

    public void Error(string message, Exception? exception)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {message} {exception}";
        lock (_lock)
        {
            if (_writer is null) Console.Error.WriteLine(line);
            else _writer.WriteLine(line);
        }
    }

    public void Close()
    {
        lock (_lock)
        {
            // Clearing the writer after disposal sends later messages back to standard error
            // instead of to a closed stream.
            _writer?.Dispose();
            _writer = null;
        }
    }
}
