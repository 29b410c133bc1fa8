using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RdpConnector;
public sealed record HelperReply(bool Ok, int Tcp = 0, int Udp = 0, string? Error = null);

public sealed class NetworkSession : IAsyncDisposable
{
    private readonly string pipeName = "RdpConnector-" + Guid.NewGuid().ToString("N");
    private NamedPipeServerStream? pipe;
    private StreamReader? reader;
    private StreamWriter? writer;
    private Process? helper;

    public async Task StartAsync(SessionRequest request, CancellationToken cancellation, IntPtr owner)
    {
        pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var info = new ProcessStartInfo(typeof(NetworkSession).Assembly.Location) { UseShellExecute = true, Verb = "runas", ErrorDialogParentHandle = owner };
        info.ArgumentList.Add("--helper"); info.ArgumentList.Add(pipeName);
        helper = Process.Start(info) ?? throw new IOException("无法启动网络助手。");
        await WhileHelperRunsAsync(pipe.WaitForConnectionAsync(cancellation), TimeSpan.FromMinutes(2), cancellation);
        reader = new StreamReader(pipe);
        writer = new StreamWriter(pipe) { AutoFlush = true };
        await SendAsync(JsonSerializer.Serialize(request), cancellation);
    }

    public Task<HelperReply> StatusAsync(CancellationToken cancellation) => SendAsync("status", cancellation);

    public Task AttachRemoteAsync(Process process, CancellationToken cancellation) => SendAsync("attach " + process.Id, cancellation);

    public async ValueTask DisposeAsync()
    {
        try { if (writer != null) await writer.WriteLineAsync("stop"); }
        catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException) { }
        if (helper != null) { await Task.Run(() => helper.WaitForExit(10000)); helper.Dispose(); }
        pipe?.Dispose();
    }

    private async Task<HelperReply> SendAsync(string line, CancellationToken cancellation)
    {
        await writer!.WriteLineAsync(line);
        var read = reader!.ReadLineAsync();
        await WhileHelperRunsAsync(read, TimeSpan.FromSeconds(60), cancellation);
        var reply = JsonSerializer.Deserialize<HelperReply>(await read ?? throw new IOException("网络助手已断开。"))!;
        return reply.Error is null ? reply : throw new IOException(reply.Error);
    }

    private async Task WhileHelperRunsAsync(Task task, TimeSpan limit, CancellationToken cancellation)
    {
        for (var wait = Stopwatch.StartNew(); !task.IsCompleted; await Task.WhenAny(task, Task.Delay(200)))
        {
            cancellation.ThrowIfCancellationRequested();
            if (helper!.HasExited && await Task.WhenAny(task, Task.Delay(500)) != task) throw new IOException("网络助手已意外退出，未能建立专用隧道。");
            if (wait.Elapsed > limit) throw new IOException("网络助手没有响应。");
        }
        await task;
    }

    public static async Task RunHelperAsync(string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        pipe.Connect(30000);
        var reader = new StreamReader(pipe);
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        Task Reply(HelperReply reply) => writer.WriteLineAsync(JsonSerializer.Serialize(reply));
        Process? remote = null;
        await using var core = new CoreHost();
        try
        {
            var request = JsonSerializer.Deserialize<SessionRequest>(await reader.ReadLineAsync() ?? "null") ?? throw new InvalidDataException("连接请求无效。");
            Log($"正在建立专用隧道：{request.Node} → {request.Target.Endpoint}");
            await core.StartAsync(request.Profile.Nodes, request.Node, request.Target, CancellationToken.None);
            Log("专用隧道已建立。");
            await Reply(new(true));
            for (string? line; (line = await reader.ReadLineAsync()) is not null and not "stop";)
            {
                if (line.StartsWith("attach ")) { remote = Process.GetProcessById(int.Parse(line.Substring(7))); Log($"远程桌面进程 {remote.Id} 已启动。"); await Reply(new(true)); }
                else if (!core.Running) { Log("线路核心已退出。"); await Reply(new(false)); break; }
                else { var (tcp, udp) = await core.ConnectionsAsync(request.Target, CancellationToken.None); await Reply(new(true, tcp, udp)); }
            }
        }
        catch (Exception error)
        {
            Log("失败：" + error.Message);
            try { await Reply(new(false, Error: error.Message)); } catch (IOException) { }
        }
        finally
        {
            try { if (remote is { HasExited: false }) remote.Kill(); } catch (InvalidOperationException) { }
            Log("会话已结束，专用隧道已关闭。");
        }
    }

    private static void Log(string text)
    {
        Directory.CreateDirectory(Vault.Root);
        File.AppendAllText(Path.Combine(Vault.Root, "helper-status.txt"), $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {text}\r\n");
    }
}
