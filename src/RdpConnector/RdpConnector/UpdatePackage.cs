using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RdpConnector;
public static class UpdatePackage
{
    public static Profile Decode(byte[] data)
    {
        var (nodes, urls) = Parse(data);
        if (nodes.Count == 0) throw new InvalidDataException("更新文件中没有线路。");
        // At most one subscription URL is allowed, and it must be absolute http or https with a
        // host.
        if (urls.Count > 1 || urls.Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0))
            throw new InvalidDataException("更新文件中的订阅地址无效。");
        return new(nodes, urls.FirstOrDefault(), null, null);
    }

    public static (List<Node> Nodes, List<string> Urls) Parse(byte[] data)
    {
        var text = Encoding.UTF8.GetString(data).Trim().TrimStart('\uFEFF');
        // Text with no "://" is treated as a wholly base64-encoded subscription; if decoding
        // fails, the raw text is parsed.
        if (!text.Contains("://") && FromBase64(text) is { } decoded) text = decoded;
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var urls = lines.Where(l => l.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || l.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToList();
        return (lines.Except(urls).Select(ParseNode).ToList(), urls);
    }

    static Node ParseNode(string line)
    {
        var broken = new InvalidDataException("无法识别的线路：" + (line.Length > 40 ? line.Substring(0, 40) + "…" : line));
        if (!line.StartsWith("ss://", StringComparison.OrdinalIgnoreCase)) throw broken;
        var body = line.Substring(5);
        var hash = body.IndexOf('#');
        var name = hash < 0 ? "" : Uri.UnescapeDataString(body.Substring(hash + 1)).Trim();
        if (hash >= 0) body = body.Substring(0, hash);
        // The last '@' and the last ':' are used, so "a:b@[::1]:8388" yields server "::1" and port
        // 8388.
        var at = body.LastIndexOf('@');
        var colon = body.LastIndexOf(':');
        if (at <= 0 || colon < at || !int.TryParse(body.Substring(colon + 1), out var port) || port is < 1 or > 65535) throw broken;
        var userInfo = body.Substring(0, at);
        // Userinfo containing ':' or '%' is percent-encoded text; otherwise it is base64 of
        // "method:password".
        var credentials = userInfo.Contains(':') || userInfo.Contains('%') ? Uri.UnescapeDataString(userInfo) : FromBase64(userInfo);
        var split = credentials?.IndexOf(':') ?? -1;
        var server = body.Substring(at + 1, colon - at - 1).Trim('[', ']');
        if (split <= 0 || server.Length == 0) throw broken;
        return new(name.Length > 0 ? name : $"{server}:{port}", server, port, credentials!.Substring(0, split), credentials.Substring(split + 1));
    }

    static string? FromBase64(string text)
    {
        // URL-safe characters are accepted and padding is restored; for example, 6 characters get
        // 2 '='.
        text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/').TrimEnd('=');
        try { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='))); }
        catch (Exception e) when (e is FormatException or ArgumentException) { return null; }
    }
}
