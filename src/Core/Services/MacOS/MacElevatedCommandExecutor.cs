using Jalvitec.Core.Models;

namespace Jalvitec.Core.Services.MacOS;

// Runs each command as root through osascript; the log shows the inner command.
public sealed class MacElevatedCommandExecutor : ProcessCommandExecutor
{
    public override Task<CommandResult> RunAsync(string fileName, params string[] arguments)
    {
        var shell = string.Join(" ", arguments.Prepend(fileName).Select(a => "'" + a.Replace("'", "'\\''") + "'"));
        var script = $"do shell script \"{shell.Replace("\\", "\\\\").Replace("\"", "\\\"")}\" with administrator privileges without altering line endings";
        return StartAsync(CommandLine(fileName, arguments), "osascript", ["-e", script]);
    }
}
