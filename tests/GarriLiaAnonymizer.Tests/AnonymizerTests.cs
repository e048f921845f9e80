/*
 * Runs the core Anonymizer on captures built by TestData. It checks counts, that no original bytes
 * remain, that checksums verify, that group and kept addresses stay, that a payload leftover is
 * reported, and that a non-capture is refused before any output exists.
 */
using System.Buffers.Binary;
using System.Text;
using GarriLia.Anonymizer.Core;
using Xunit;
using static GarriLia.Anonymizer.Tests.TestData;

namespace GarriLia.Anonymizer.Tests;

public class AnonymizerTests
{
    const string A = "aabbccddeeff", B = "a0b1c2d3e4f5";

    /// <summary>
    /// Each run uses a fresh folder and a map whose one custom value is "alice".
    /// </summary>
    static (RunResult, byte[]) Run(params byte[][] frames)
    {
        var folder = TempFolder();
        var output = Path.Combine(folder, "out.pcap");
        var result = Core.Anonymizer.Run(Capture(Path.Combine(folder, "in.pcap"), frames), output, new ReplacementMap(["alice"]));
        return (result, File.ReadAllBytes(output));
    }

    // The frame of record i (from 0) in a capture whose frames all have the given length.
    static Span<byte> Frame(byte[] capture, int i, int length) => capture.AsSpan(24 + i * (16 + length) + 16, length);

    // The one's complement sum of a correct header or segment, with its checksum, is 0xffff.
    static uint Sum(ReadOnlySpan<byte> data, uint sum = 0)
    {
        for (var i = 0; i < data.Length; i += 2) sum += (uint)(data[i] << 8 | (i + 1 < data.Length ? data[i + 1] : 0));
        while (sum > 0xffff) sum = (sum & 0xffff) + (sum >> 16);
        return sum;
    }

    [Fact]
    public void ReplacesEveryAddressAndCustomValue()
    {
        var (result, output) = Run(
            Udp(A, B, "10.0.0.1", "10.0.0.2", Encoding.UTF8.GetBytes("hello")),
            Udp(B, A, "10.0.0.2", "10.0.0.1", Encoding.UTF8.GetBytes("alice")),
            Arp(A, "10.0.0.1", "10.0.0.2"));

        // The 13 fields are 4 for the first UDP frame (two MACs, two IPs), 5 for the second (those
        // plus "alice"), and 4 for ARP, whose broadcast destination and zero target MAC are kept.
        Assert.Equal((3, 3, 13), (result.Packets, result.Modified, result.FieldsModified));
        // "xxxx1" is the value that this test expects the map to give its first custom value.
        Assert.Equal([("alice", "xxxx1")], result.CustomValues);
        Assert.False(result.NeedsReview);
        foreach (var original in new[] { Mac(A), Mac(B), Ip("10.0.0.1"), Ip("10.0.0.2"), "alice"u8.ToArray() })
            Assert.True(output.AsSpan(24).IndexOf(original) < 0);
        for (var i = 0; i < 2; i++)
        {
            // Each of these UDP frames is 42 + 5 = 47 bytes, so the same length serves both.
            var ip = Frame(output, i, 47)[14..];
            Assert.Equal(0xffffu, Sum(ip[..20]));
            // The pseudo-header adds protocol 17 plus the 13-byte segment, which is an 8-byte
            // header and 5 payload bytes.
            Assert.Equal(0xffffu, Sum(ip[20..], Sum(ip[12..20], 17 + 13)));
        }
    }

    [Fact]
    public void LeavesGroupAndKeptAddressesAlone()
    {
        var broadcast = Udp(A, "ffffffffffff", "0.0.0.0", "255.255.255.255", new byte[4]);
        var multicast = Udp(A, "01005e0000fb", "10.0.0.1", "224.0.0.251", new byte[4]);
        var (result, output) = Run(broadcast, multicast);

        Assert.Equal(3, result.FieldsModified);
        Assert.Equal(broadcast.AsSpan(0, 6), Frame(output, 0, 46)[..6]);
        Assert.Equal(broadcast.AsSpan(26, 8), Frame(output, 0, 46)[26..34]);
        Assert.Equal(multicast.AsSpan(0, 6), Frame(output, 1, 46)[..6]);
        Assert.Equal(multicast.AsSpan(30, 4), Frame(output, 1, 46)[30..34]);
    }

    [Fact]
    public void ReportsAnAddressLeftInThePayload()
    {
        var (result, _) = Run(Udp(A, B, "10.0.0.3", "10.0.0.4", new byte[4]), Udp(A, B, "10.0.0.4", "10.0.0.3", Ip("10.0.0.3")));

        var finding = Assert.Single(result.Findings);
        Assert.Equal(("leftover", 2, "10.0.0.3 still appears"), (finding.Code, finding.Packet, finding.Message));
        Assert.True(result.NeedsReview);
    }

    [Fact]
    public void RefusesAFileThatIsNotACapture()
    {
        var folder = TempFolder();
        var input = Path.Combine(folder, "notes.pcap");
        File.WriteAllText(input, "not a capture, only some text");
        var output = Path.Combine(folder, "out.pcap");

        Assert.Throws<InvalidDataException>(() => Core.Anonymizer.Run(input, output, new ReplacementMap([])));
        Assert.False(File.Exists(output));
    }
}
