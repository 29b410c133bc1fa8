using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RdpConnector.Tests;
public sealed class LineTests
{
    static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static readonly string Lines = $"https://sub.example/hk?token=1\nss://{Base64Url("aes-256-gcm:p@ss:w")}@127.0.0.2:8388#HK-1\nss://chacha20-ietf-poly1305:a%2Fb@127.0.0.3:8389#%E9%A6%99%E6%B8%AF-2\n";

    internal static Node Line(string name, int port, string method = "aes-256-gcm") => new(name, "127.0.0.1", port, method, "secret");

    [Fact]
    public void DecodeReadsBothUserInfoFormsInPlainTextAndBase64()
    {
        foreach (var data in new[] { Encoding.UTF8.GetBytes(Lines), Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(Lines))) })
        {
            var profile = UpdatePackage.Decode(data);
            Assert.Equal("https://sub.example/hk?token=1", profile.SubscriptionUrl);
            Assert.Equal([new("HK-1", "127.0.0.2", 8388, "aes-256-gcm", "p@ss:w"), new Node("香港-2", "127.0.0.3", 8389, "chacha20-ietf-poly1305", "a/b")], profile.Nodes);
        }
    }

    [Fact]
    public void DecodeRefusesBrokenLinesAndBadUrls()
    {
        foreach (var text in new[] { "", "vmess://abc", "ss://@127.0.0.1:8388#x", "ss://" + Base64Url("aes-256-gcm:p") + "@127.0.0.1:99999", "ftp://sub.example\nss://" + Base64Url("aes-256-gcm:p") + "@127.0.0.1:1", "https://\nss://" + Base64Url("aes-256-gcm:p") + "@127.0.0.1:1" })
            Assert.Throws<InvalidDataException>(() => UpdatePackage.Decode(Encoding.UTF8.GetBytes(text)));
    }

    [Fact]
    public async Task CoreRefusesUnknownMethodAndEmptyLines()
    {
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => CoreHost.ValidateProfileAsync([Line("HK-1", 8388), Line("HK-2", 8388, "rot13")], CancellationToken.None));
        Assert.Contains("unknown method: rot13", error.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => CoreHost.ValidateProfileAsync([], CancellationToken.None));
    }

    [Fact]
    public async Task SubscriptionReplacesLinesAndReportsWhyItFailed()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/sub";
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", Lines.Split('\n').Skip(1))));
        var serving = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await stream.ReadAsync(new byte[4096], 0, 4096);
            var response = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
            await stream.WriteAsync(response, 0, response.Length);
        });
        var old = new Profile([Line("HK-1", 1)], url, "HK-1", null);
        var reports = new List<string>();
        var updated = await SubscriptionService.TryUpdateAsync(old, reports.Add, CancellationToken.None);
        await serving;
        Assert.Equal(["HK-1", "香港-2"], updated!.Nodes.Select(n => n.Name));
        Assert.Equal(("HK-1", url), (updated.PreferredNode, updated.SubscriptionUrl));
        Assert.NotNull(updated.UpdatedAt);
        server.Stop();
        Assert.Null(await SubscriptionService.TryUpdateAsync(old, reports.Add, CancellationToken.None));
        Assert.Contains("无法连接订阅服务器", reports.Last());
    }
}
