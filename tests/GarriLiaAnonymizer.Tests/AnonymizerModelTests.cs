/*
 * Checks that Add expands a folder to its .pcap files without earlier .anonymized.pcap outputs,
 * runs every file with one map, and blocks a non-capture without leaving its output behind.
 */
using GarriLia.Anonymizer.Core;
using Xunit;
using static GarriLia.Anonymizer.Tests.TestData;

namespace GarriLia.Anonymizer.Tests;

public class AnonymizerModelTests
{
    [Fact]
    public async Task AddRunsTheFilesAndFoldersGivenWithOneMap()
    {
        var folder = TempFolder();
        var frame = Udp("aabbccddeeff", "a0b1c2d3e4f5", "10.0.0.1", "10.0.0.2", new byte[4]);
        var inner = Directory.CreateDirectory(Path.Combine(folder, "more")).FullName;
        Capture(Path.Combine(inner, "two.pcap"), frame);
        Capture(Path.Combine(inner, "old.anonymized.pcap"), frame);
        var notes = Path.Combine(folder, "notes.pcap");
        File.WriteAllText(notes, "not a capture");

        var model = new AnonymizerModel();
        // The three paths make three jobs: one.pcap, the folder's two.pcap and notes.pcap, with
        // old.anonymized.pcap filtered out.
        await model.Add([Capture(Path.Combine(folder, "one.pcap"), frame), inner, notes]);

        Assert.Equal(3, model.Jobs.Count);
        var done = model.Jobs.Where(j => j.State == JobState.Done).ToList();
        Assert.Equal(2, done.Count);
        Assert.All(done, j => Assert.True(File.Exists(j.Output) && j.Result!.SharedMapping && j.MapId == done[0].MapId));
        // The map's Files lists input names without folders, in run order.
        Assert.Equal(["one.pcap", "two.pcap"], MapStore.Shared.Find(done[0].MapId!.Value)!.Files);
        var blocked = Assert.Single(model.Jobs, j => j.IsBlocked);
        Assert.Equal("Not a pcap capture of Ethernet frames.", blocked.Result!.Note);
        // The blocked job's partial output was deleted by the catch in Add.
        Assert.False(File.Exists(Path.Combine(folder, "notes.anonymized.pcap")));
    }
}
