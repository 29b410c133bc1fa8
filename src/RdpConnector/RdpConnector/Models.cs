using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RdpConnector;
public sealed record Node(string Name, string Server, int Port, string Method, string Password);
public sealed record Profile(List<Node> Nodes, string? SubscriptionUrl, string? PreferredNode, DateTimeOffset? UpdatedAt);
public sealed record SavedConnection(string Id, string Name, string Address, int Port, string Username, string? Node = null)
{
    public override string ToString() => Name;
}
public sealed record ConnectionBook(List<SavedConnection> Items, string? SelectedId);
public sealed record SessionRequest(Profile Profile, string Node, Target Target);

public sealed record Target(string Ip, int Port)
{
    public string Endpoint => $"{Ip}:{Port}";
    public static Target Parse(string address, int port)
    {
        var parts = address.Split('.');
        if (parts.Length != 4 || parts.Any(p => p.Length is 0 or > 3 || !p.All(c => c is >= '0' and <= '9') || int.Parse(p) > 255))
            throw new InvalidDataException("请填写有效的服务器 IPv4 地址，例如 203.0.113.10。");
        if (port is < 1 or > 65535) throw new InvalidDataException("端口需为 1–65535。");
        return new(string.Join(".", parts.Select(int.Parse)), port);
    }
}

public static class Vault
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RdpConnector");
    static string ProfilePath => Path.Combine(Root, "profile.dat");
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RdpConnector-profile-v1");
    public static Profile Load()
    {
        foreach (var p in new[] { ProfilePath, ProfilePath + ".bak" })
        {
            if (!File.Exists(p)) continue;
            try
            {
                var profile = JsonSerializer.Deserialize<Profile>(ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser));
                if (profile?.Nodes is not null) return profile;
            }
            catch (Exception e) when (e is IOException or CryptographicException or JsonException or ArgumentException) { }
        }
        if (File.Exists(ProfilePath) || File.Exists(ProfilePath + ".bak"))
            throw new InvalidDataException("线路配置读取失败。原文件已保留，请导出诊断后反馈。");
        return new([], null, null, null);
    }
    public static void Save(Profile profile) =>
        ConnectionStore.WriteAtomic(ProfilePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(profile), Entropy, DataProtectionScope.CurrentUser));
}
