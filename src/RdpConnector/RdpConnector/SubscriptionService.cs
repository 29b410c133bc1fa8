using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RdpConnector;
public static class SubscriptionService
{
    public static async Task<Profile?> TryUpdateAsync(Profile profile, Action<string> report, CancellationToken cancellation)
    {
        try
        {
            report("正在下载香港线路订阅…");
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            using var response = await client.GetAsync(profile.SubscriptionUrl, cancellation);
            if (!response.IsSuccessStatusCode) throw new IOException($"订阅服务器返回 HTTP {(int)response.StatusCode}。");
            var nodes = UpdatePackage.Parse(await response.Content.ReadAsByteArrayAsync()).Nodes;
            if (nodes.Count == 0) throw new InvalidDataException("订阅中没有线路。");
            report($"正在校验 {nodes.Count} 条香港线路…");
            // Validation runs before the new profile is built, so a failure here leaves the
            // caller's profile untouched.
            await CoreHost.ValidateProfileAsync(nodes, cancellation);
            // The preferred node is kept only if a node with that name is still present; otherwise
            // it is cleared.
            return profile with { Nodes = nodes, UpdatedAt = DateTimeOffset.Now, PreferredNode = nodes.Any(n => n.Name == profile.PreferredNode) ? profile.PreferredNode : null };
        }
        catch (Exception error) when (!cancellation.IsCancellationRequested && error is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
        {
            report("香港线路更新失败，现有线路保持不变：" + (error switch
            {
                HttpRequestException => "无法连接订阅服务器。",
                OperationCanceledException => "连接订阅服务器超时。",
                _ => error.Message
            }));
            return null;
        }
    }
}
