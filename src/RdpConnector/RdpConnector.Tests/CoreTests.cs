using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RdpConnector.Tests;
public sealed class CoreTests
{
    static TcpListener Listen(string ip)
    {
        var listener = new TcpListener(IPAddress.Parse(ip), 0);
        listener.Start();
        return listener;
    }
    static int PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    [Fact]
    public async Task MeasureTimesLiveLineAndRefusesDeadLineOrClosedTarget()
    {
        var target = Listen("127.0.0.1");
        var closed = Listen("127.0.0.1");
        var closedPort = PortOf(closed);
        closed.Stop();
        await using var core = new CoreHost();
        await core.StartAsync([LineTests.Line("HK-1", PortOf(target)), LineTests.Line("HK-2", closedPort)], "HK-1", null, CancellationToken.None);
        Assert.InRange(await core.MeasureConnectAsync(new("127.0.0.1", PortOf(target)), CancellationToken.None), 0, 5000);
        await Assert.ThrowsAsync<IOException>(() => core.MeasureConnectAsync(new("127.0.0.1", closedPort), CancellationToken.None));
        await core.SelectAsync("HK-2", CancellationToken.None);
        await Assert.ThrowsAsync<IOException>(() => core.MeasureConnectAsync(new("127.0.0.1", PortOf(target)), CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => core.SelectAsync("HK-9", CancellationToken.None));
        target.Stop();
    }

    [Fact]
    public async Task ConnectBringsUpTunnelCountsTargetAndDisposeEndsHelper()
    {
        var server = Listen("127.0.0.7");
        var target = new Target("127.0.0.7", PortOf(server));
        var session = new NetworkSession();
        await session.StartAsync(new(new([LineTests.Line("HK-1", PortOf(server))], null, null, null), "HK-1", target), CancellationToken.None, IntPtr.Zero);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Parse(target.Ip), target.Port);
        var reply = await session.StatusAsync(CancellationToken.None);
        Assert.Equal((true, 1), (reply.Ok, reply.Tcp));
        using var remote = Process.Start("sleep", "60");
        await session.AttachRemoteAsync(remote, CancellationToken.None);
        await session.DisposeAsync();
        Assert.True(remote.WaitForExit(5000));
        Assert.EndsWith("会话已结束，专用隧道已关闭。", File.ReadLines(Path.Combine(Vault.Root, "helper-status.txt")).Last());
        server.Stop();
    }

    [Fact]
    public async Task HelperReportsLineTheCoreCannotStart()
    {
        var session = new NetworkSession();
        var error = await Assert.ThrowsAsync<IOException>(() => session.StartAsync(new(new([LineTests.Line("HK-1", 8388, "rot13")], null, null, null), "HK-1", new("127.0.0.7", 3389)), CancellationToken.None, IntPtr.Zero));
        Assert.Contains("unknown method: rot13", error.Message);
        await session.DisposeAsync();
    }
}
