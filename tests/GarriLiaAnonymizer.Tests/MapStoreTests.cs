/*
 * Checks MapStore.Shared's reserve, save and register cycle, that registering an unsaved map does
 * nothing, and ReplacementMap's stable values and back-translation.
 */
using GarriLia.Anonymizer.Core;
using Xunit;

namespace GarriLia.Anonymizer.Tests;

public class MapStoreTests
{
    [Fact]
    public void RemembersAMapAndDeletesAll()
    {
        var store = MapStore.Shared;
        var (id, path) = store.Reserve();
        var map = new ReplacementMap(["alice"]);
        map.Replace(IdentifierKind.Address, "10.0.0.5");
        map.Replace(IdentifierKind.Device, "aa:bb:cc:dd:ee:ff");
        map.Save(path);
        // Register follows Save, and the stored file list keeps only names.
        store.Register(id, ["/captures/a.pcap"], ["/captures/a.anonymized.pcap"], ["alice"]);

        var stored = store.Find(id)!;
        Assert.Equal(["a.pcap"], stored.Files);
        var loaded = store.Load(stored)!;
        Assert.Equal(map.Entries, loaded.Entries);
        // "alice" counts as a custom value though nothing was replaced, so the constructor's
        // custom values are entries of their own.
        Assert.Equal("1 address, 1 device, 1 custom value", loaded.Summary);

        var changed = false;
        store.Changed += () => changed = true;
        // MapStore.Shared is one store for all tests, which is why TestData turns off parallel
        // test runs.
        store.DeleteAll();
        Assert.True(changed);
        Assert.Empty(store.Maps);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void RegisterSkipsAMapThatWasNotSaved()
    {
        var (id, _) = MapStore.Shared.Reserve();
        MapStore.Shared.Register(id, ["a.pcap"], ["a.anonymized.pcap"], []);
        Assert.Null(MapStore.Shared.Find(id));
    }

    [Fact]
    public void ReplaceKeepsOneValuePerOriginal()
    {
        var map = new ReplacementMap([]);
        var first = map.Replace(IdentifierKind.Address, "10.0.0.5");
        Assert.Equal(first, map.Replace(IdentifierKind.Address, "10.0.0.5"));
        Assert.NotEqual(first, map.Replace(IdentifierKind.Address, "10.0.0.6"));
    }

    [Fact]
    public void TranslateBackRestoresValuesThatBeginOthers()
    {
        var map = new ReplacementMap([]);
        // Twelve addresses are mapped, and the first and twelfth values are translated together,
        // so restoring one must leave the other whole.
        for (var i = 1; i <= 12; i++) map.Replace(IdentifierKind.Address, $"10.0.0.{100 + i}");
        Assert.Equal("10.0.0.101 talks to 10.0.0.112",
            map.TranslateBack($"{map.Entries[0].Value} talks to {map.Entries[11].Value}"));
    }
}
