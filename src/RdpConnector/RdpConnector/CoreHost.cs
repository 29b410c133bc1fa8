using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RdpConnector;
public sealed class CoreHost : IAsyncDisposable
{
    static string Executable => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sing-box.exe");
    private readonly StringBuilder output = new();
    private readonly HttpClient api = new() { Timeout = TimeSpan.FromSeconds(5) };
    private Process? process;
    private string? config;
    private int mixedPort;

    public bool Running => process is { HasExited: false };

    public static async Task ValidateProfileAsync(List<Node> nodes, CancellationToken cancellation)
    {
        if (nodes.Count == 0) throw new InvalidDataException("没有可用线路。");
        var file = WriteConfig(nodes, nodes[0].Name, null, 0, 0, "");
        try
        {
            await using var core = new CoreHost();
            using var check = core.Launch("check", file);
            await Task.Run(() => check.WaitForExit(), cancellation);
            if (check.ExitCode != 0) throw new InvalidDataException("线路校验未通过：" + core.Output);
        }
        finally { File.Delete(file); }
    }

    public async Task StartAsync(List<Node> nodes, string selected, Target? tunnel, CancellationToken cancellation)
    {
        mixedPort = FreePort();
        var apiPort = FreePort();
        var secret = Guid.NewGuid().ToString("N");
        config = WriteConfig(nodes, selected, tunnel, mixedPort, apiPort, secret);
        api.BaseAddress = new Uri($"http://127.0.0.1:{apiPort}/");
        api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        process = Launch("run", config);
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(15); await Task.Delay(100, cancellation))
        {
            if (process.HasExited) { process.WaitForExit(); throw new IOException("线路核心启动失败：" + Output); }
            try { (await api.GetAsync("connections", cancellation)).Dispose(); return; }
            catch (HttpRequestException) { }
        }
        throw new IOException("线路核心未能及时启动：" + Output);
    }

    public async Task SelectAsync(string name, CancellationToken cancellation)
    {
        using var response = await api.PutAsync("proxies/proxy", new StringContent(JsonSerializer.Serialize(new { name }), Encoding.UTF8, "application/json"), cancellation);
        if (!response.IsSuccessStatusCode) throw new IOException($"无法切换到线路 {name}（HTTP {(int)response.StatusCode}）。");
    }

    public async Task<double> MeasureConnectAsync(Target target, CancellationToken cancellation)
    {
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(5000);
        using var registration = timeout.Token.Register(client.Close);
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, mixedPort);
            var stream = client.GetStream();
            await stream.WriteAsync(new byte[] { 5, 1, 0 }, 0, 3, timeout.Token);
            if ((await ReadAsync(stream, 2))[1] != 0) throw new IOException("线路核心拒绝了代理请求。");
            var request = new byte[] { 5, 1, 0, 1 }.Concat(IPAddress.Parse(target.Ip).GetAddressBytes()).Concat(new[] { (byte)(target.Port >> 8), (byte)target.Port }).ToArray();
            var watch = Stopwatch.StartNew();
            await stream.WriteAsync(request, 0, request.Length, timeout.Token);
            var reply = await ReadAsync(stream, 10);
            if (reply[1] != 0) throw new IOException("线路未能连接目标端口。");
            return watch.Elapsed.TotalMilliseconds;
        }
        catch (Exception error) when (error is ObjectDisposedException or NullReferenceException && timeout.IsCancellationRequested)
        {
            cancellation.ThrowIfCancellationRequested();
            throw new IOException("连接目标端口超时。");
        }
    }

    public async Task<(int Tcp, int Udp)> ConnectionsAsync(Target target, CancellationToken cancellation)
    {
        using var response = await api.GetAsync("connections", cancellation);
        using var json = JsonDocument.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        var matching = json.RootElement.GetProperty("connections").EnumerateArray().Select(c => c.GetProperty("metadata"))
            .Where(m => m.GetProperty("destinationIP").ToString() == target.Ip && m.GetProperty("destinationPort").ToString() == target.Port.ToString())
            .Select(m => m.GetProperty("network").ToString()).ToList();
        return (matching.Count(n => n == "tcp"), matching.Count(n => n == "udp"));
    }

    public async ValueTask DisposeAsync()
    {
        if (process is { } running)
        {
            try { if (!running.HasExited) running.Kill(); } catch (InvalidOperationException) { }
            await Task.Run(() => running.WaitForExit(5000));
            running.Dispose();
        }
        api.Dispose();
        if (config != null) File.Delete(config);
    }

    private string Output { get { lock (output) return output.ToString().Trim(); } }

    private Process Launch(string command, string file)
    {
        var info = new ProcessStartInfo(Executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(command); info.ArgumentList.Add("-c"); info.ArgumentList.Add(file);
        var started = new Process { StartInfo = info };
        DataReceivedEventHandler collect = (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        started.OutputDataReceived += collect; started.ErrorDataReceived += collect;
        try { started.Start(); }
        catch (System.ComponentModel.Win32Exception) { throw new IOException("找不到线路核心 sing-box.exe，请重新安装连接器。"); }
        started.BeginOutputReadLine(); started.BeginErrorReadLine();
        return started;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    private static async Task<byte[]> ReadAsync(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count; read += await stream.ReadAsync(buffer, read, count - read) is > 0 and var n ? n : throw new IOException("线路核心关闭了连接。")) { }
        return buffer;
    }

    private static string WriteConfig(List<Node> nodes, string selected, Target? tunnel, int mixedPort, int apiPort, string secret)
    {
        object inbound = tunnel is null
            ? new { type = "mixed", tag = "mixed-in", listen = "127.0.0.1", listen_port = mixedPort }
            : new { type = "tun", tag = "tun-in", address = new[] { "172.19.0.1/30" }, auto_route = true, strict_route = false, route_address = new[] { tunnel.Ip + "/32" } };
        var outbounds = nodes.Select(n => (object)new { type = "shadowsocks", tag = n.Name, server = n.Server, server_port = n.Port, method = n.Method, password = n.Password })
            .Append(new { type = "selector", tag = "proxy", outbounds = nodes.Select(n => n.Name).ToArray(), @default = selected });
        var document = new
        {
            log = new { level = "warn" },
            inbounds = new[] { inbound },
            outbounds,
            route = new { final = "proxy", auto_detect_interface = true },
            experimental = new { clash_api = new { external_controller = $"127.0.0.1:{apiPort}", secret } }
        };
        Directory.CreateDirectory(Vault.Root);
        var file = Path.Combine(Vault.Root, "core-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllBytes(file, JsonSerializer.SerializeToUtf8Bytes(document));
        return file;
    }
}
