using System.Diagnostics;
using System.Text;

namespace Kiln.Core;

/// <summary>Runs a short Java tool (an installer processor, a version probe) and collects its output.</summary>
public static class JavaCommand
{
    public sealed record Result(int ExitCode, string Output);

    /// <summary>Standard output and error are kept together in arrival order, as a console would show them.
    /// The process tree is ended when the timeout passes or the token is cancelled.</summary>
    public static async Task<Result> Run(string java, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct, string cwd)
    {
        var psi = new ProcessStartInfo
        {
            FileName = java,
            WorkingDirectory = cwd,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        var output = new StringBuilder();
        using var p = new Process { StartInfo = psi };
        void Add(string? line)
        {
            if (line == null) return;
            lock (output) output.Append(line).Append('\n');
        }
        p.OutputDataReceived += (_, e) => Add(e.Data);
        p.ErrorDataReceived += (_, e) => Add(e.Data);
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        try
        {
            await p.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(true); } catch { }
            ct.ThrowIfCancellationRequested();
            throw new LauncherException(T.Invoke($"Java 进程超时（{timeout.TotalMinutes:0} 分钟）", $"The Java process timed out ({timeout.TotalMinutes:0} min)"));
        }

        lock (output) return new Result(p.ExitCode, output.ToString());
    }
}
