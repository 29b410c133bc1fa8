using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Xunit;

namespace RdpConnector.Tests;
public sealed class StoreTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void TargetParseAcceptsOnlyDottedQuadIpv4()
    {
        Assert.Equal("10.0.0.5:3390", Target.Parse("010.0.0.005", 3390).Endpoint);
        foreach (var (address, port) in new[] { ("10.0.0", 3389), ("256.0.0.1", 3389), ("0x7f.0.0.1", 3389), ("host.example", 3389), ("10.0.0.1", 0) })
            Assert.Throws<InvalidDataException>(() => Target.Parse(address, port));
    }

    [Fact]
    public void SavedServersSurviveRestartAndFallBackToBackup()
    {
        var path = Path.Combine(folder, "connections.dat");
        var first = new SavedConnection(Guid.NewGuid().ToString("N"), "香港业务", "10.0.0.5", 3389, "admin", "HK-2");
        ConnectionStore.Save(path, new([first], first.Id));
        ConnectionStore.Save(path, new([first, first with { Id = Guid.NewGuid().ToString("N"), Name = "测试机" }], first.Id));
        Assert.Equal(["香港业务", "测试机"], ConnectionStore.Load(path).Items.ConvertAll(i => i.Name));
        File.WriteAllText(path, "corrupt");
        var restored = ConnectionStore.Load(path);
        Assert.Equal(first, Assert.Single(restored.Items));
        Assert.Equal(first.Id, restored.SelectedId);
        Assert.Throws<InvalidDataException>(() => ConnectionStore.Validate(first with { Address = "10.0.0" }));
    }

    [Fact]
    public void LastConnectionFromUiJsonIsOffered()
    {
        var legacy = Path.Combine(folder, "ui.json");
        File.WriteAllText(legacy, JsonSerializer.Serialize(new { Address = "192.0.2.7", Port = "3390", Username = "ops" }));
        var item = Assert.Single(ConnectionStore.Load(Path.Combine(folder, "connections.dat"), legacy).Items);
        Assert.Equal(("上次连接", "192.0.2.7", 3390, "ops"), (item.Name, item.Address, item.Port, item.Username));
    }
}
