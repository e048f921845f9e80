/*
 * Builds test inputs: Ethernet/IPv4/UDP and ARP frames as byte arrays, little-endian pcap files
 * holding them, and temp folders. A module initializer points app data at a temp folder before
 * MapStore.Shared is used. Parallel test runs are off, since that store is shared.
 */
using System.Buffers.Binary;
using System.Net;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarriLia.Anonymizer.Tests;

public static class TestData
{
    // LocalApplicationData follows XDG_DATA_HOME here: a temp folder, before MapStore.Shared is touched.
    [ModuleInitializer]
    public static void UseTempAppData() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

    public static byte[] Ip(string address) => IPAddress.Parse(address).GetAddressBytes();
    public static byte[] Mac(string hex) => Convert.FromHexString(hex);

    // An Ethernet/IPv4/UDP frame with wrong checksums, which a rewrite must mend.
    public static byte[] Udp(string srcMac, string dstMac, string src, string dst, byte[] payload)
    {
        // The frame is 14 bytes of Ethernet, 20 of IPv4 and 8 of UDP, which is 42 plus the
        // payload. f[12] = 8 makes EtherType 0x0800, and 0x45 means version 4 with a 20-byte
        // header.
        var f = new byte[42 + payload.Length];
        Mac(dstMac).CopyTo(f, 0); Mac(srcMac).CopyTo(f, 6); f[12] = 8;
        f[14] = 0x45; BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(16), (ushort)(28 + payload.Length));
        // TTL is 64 and protocol 17 is UDP. The 0x12 at f[24] and f[40] makes both checksums wrong
        // but nonzero, since a zero UDP checksum would be skipped.
        f[22] = 64; f[23] = 17; f[24] = 0x12; Ip(src).CopyTo(f, 26); Ip(dst).CopyTo(f, 30);
        f[35] = 53; f[37] = 53; BinaryPrimitives.WriteUInt16BigEndian(f.AsSpan(38), (ushort)(8 + payload.Length));
        f[40] = 0x12; payload.CopyTo(f, 42);
        return f;
    }

    public static byte[] Arp(string senderMac, string sender, string target)
    {
        // EtherType 0x0806, hardware type 1, protocol 0x0800, lengths 6 and 4, and opcode 1. The
        // target MAC at 32 stays all zero.
        var f = new byte[42];
        Mac("ffffffffffff").CopyTo(f, 0); Mac(senderMac).CopyTo(f, 6); f[12] = 8; f[13] = 6;
        f[15] = 1; f[16] = 8; f[18] = 6; f[19] = 4; f[21] = 1;
        Mac(senderMac).CopyTo(f, 22); Ip(sender).CopyTo(f, 28); Ip(target).CopyTo(f, 38);
        return f;
    }

    public static string Capture(string path, params byte[][] frames)
    {
        using var w = new BinaryWriter(File.Create(path));
        // Magic, version 2.4, zero zone and accuracy in one long, snap length 65535 and link type
        // 1. BinaryWriter writes little-endian.
        w.Write(0xa1b2c3d4); w.Write((ushort)2); w.Write((ushort)4); w.Write(0L); w.Write(65535); w.Write(1);
        // Each record has a zero timestamp and equal captured and original lengths, so every frame
        // counts as whole.
        foreach (var f in frames) { w.Write(0L); w.Write(f.Length); w.Write(f.Length); w.Write(f); }
        return path;
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory().FullName;
}
