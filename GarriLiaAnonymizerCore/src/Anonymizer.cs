/*
 * Reads a libpcap file record by record and rewrites each frame in place through Frame. It then
 * writes the file header, each record header and each frame to the output as it goes. Map.Replace
 * adds entries as new addresses appear. After each frame, every original the map holds so far is
 * searched for in that frame, and each hit becomes an error Finding. Counts accumulate in the one
 * RunResult.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;

namespace GarriLia.Anonymizer.Core
{
    // Writes a copy of a libpcap capture of Ethernet frames with its MAC and IPv4 addresses and custom
    // values replaced from the map. Every replacement keeps its length, so record headers stay as they are.
    public static class Anonymizer
    {
        public static RunResult Run(string input, string output, ReplacementMap map)
        {
            using var reader = new BinaryReader(File.OpenRead(input));
            var header = reader.ReadBytes(24);
            // The magic is read little-endian, as 0xa1b2c3d4 (microsecond) or 0xa1b23c4d
            // (nanosecond), so only little-endian files pass. The link type at offset 20 must be
            // 1, which is Ethernet.
            if (header.Length < 24 || BinaryPrimitives.ReadUInt32LittleEndian(header) is not (0xa1b2c3d4 or 0xa1b23c4d)
                || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20)) != 1)
                throw new InvalidDataException("Not a pcap capture of Ethernet frames.");

            // The output is created only after the header check, so a refused input leaves no
            // output file.
            using var writer = new BinaryWriter(File.Create(output));
            writer.Write(header);
            var result = new RunResult();
            var originals = new List<(string Original, byte[] Bytes)>();
            var customs = map.Entries.Where(e => e.Kind == IdentifierKind.Custom)
                .Select(e => (e, Encoding.UTF8.GetBytes(e.Original), Encoding.UTF8.GetBytes(e.Value))).ToArray();
            while (true)
            {
                var record = reader.ReadBytes(16);
                // A short trailing record header is still copied before the loop ends; at end of
                // file nothing is written.
                writer.Write(record);
                if (record.Length < 16) break;
                // Bytes 8–11 give the captured length and bytes 12–15 the original length. A frame
                // cut by the snap length, such as 64 of 1500 bytes, has whole false.
                var frame = reader.ReadBytes((int)BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(8)));
                var whole = frame.Length == BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(12));
                var fields = new Frame(frame, map, result, customs).Rewrite(whole);
                writer.Write(frame);

                result.Packets++;
                if (fields > 0) result.Modified++;
                result.FieldsModified += fields;
                // The check: no original value of the map may remain in the rewritten packet.
                for (var i = originals.Count; i < map.Entries.Count; i++)
                    originals.Add((map.Entries[i].Original, Bytes(map.Entries[i].Kind, map.Entries[i].Original)));
                foreach (var (original, bytes) in originals)
                    if (bytes.Length > 0 && frame.AsSpan().IndexOf(bytes) >= 0)
                        result.Findings.Add(new Finding("leftover", "Original values still in the packets",
                            $"{original} still appears", result.Packets, "", true));
            }
            return result;
        }

        private static byte[] Bytes(IdentifierKind kind, string text) => kind switch
        {
            IdentifierKind.Address => IPAddress.Parse(text).GetAddressBytes(),
            IdentifierKind.Device => Convert.FromHexString(text.Replace(":", "")),
            _ => Encoding.UTF8.GetBytes(text),
        };

        /// <summary>
        /// Bundles one frame with the map, the run's result and the custom values encoded once per
        /// run. Its methods change Data in place, which is the array Run then writes.
        /// </summary>
        private readonly record struct Frame(byte[] Data, ReplacementMap Map, RunResult Result, (Replacement Entry, byte[] Original, byte[] Value)[] Customs)
        {
            // Each header is rewritten only when the frame holds it whole; returns the fields replaced.
            public int Rewrite(bool whole)
            {
                // A frame shorter than an Ethernet header is left as it is.
                if (Data.Length < 14) return 0;
                var fields = Mac(0) + Mac(6);
                var type = BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan(12));
                // For ARP (EtherType 0x0806) with a 28-byte body and hardware and protocol lengths
                // of 6 and 4, the sender MAC is at 22, sender IP at 28, target MAC at 32 and
                // target IP at 38.
                if (type == 0x0806 && Data.Length >= 14 + 28 && Data[18] == 6 && Data[19] == 4)
                    fields += Mac(22) + Ip(28) + Mac(32) + Ip(38);
                // IHL is the low nibble times 4, so 0x45 gives 20. The source and destination
                // addresses sit at frame offsets 26 and 30.
                var ihl = Data.Length > 14 ? (Data[14] & 0xf) * 4 : 0;
                var ipv4 = type == 0x0800 && ihl >= 20 && Data.Length >= 14 + ihl;
                if (ipv4) fields += Ip(26) + Ip(30);

                foreach (var (entry, original, value) in Customs)
                {
                    if (original.Length == 0) continue;
                    // The search skips the 14-byte Ethernet header and resumes after each hit. For
                    // example, a hit at i = 28 from at = 14 writes at 42, and the search resumes
                    // at 47 for a 5-byte value.
                    for (int at = 14, i; (i = Data.AsSpan(at).IndexOf(original)) >= 0; at += i + original.Length)
                    {
                        value.CopyTo(Data, at + i);
                        fields++;
                        // Each (original, value) pair is listed once per run, however often it
                        // matched.
                        if (!Result.CustomValues.Contains((entry.Original, entry.Value)))
                            Result.CustomValues.Add((entry.Original, entry.Value));
                    }
                }

                // Only IPv4 frames with a replacement get checksums, since ARP carries none.
                if (ipv4 && fields > 0) Checksums(ihl, whole);
                return fields;
            }

            private int Mac(int at)
            {
                var mac = Data.AsSpan(at, 6);
                // Group addresses (broadcast, multicast) and the all-zero address identify no one.
                if ((mac[0] & 1) != 0 || !mac.ContainsAnyExcept((byte)0)) return 0;
                // Lowercase colon form, such as aa:bb:cc:dd:ee:ff, the form that Bytes(Device)
                // parses back.
                var original = BitConverter.ToString(Data, at, 6).Replace('-', ':').ToLowerInvariant();
                Bytes(IdentifierKind.Device, Map.Replace(IdentifierKind.Device, original)).CopyTo(Data, at);
                return 1;
            }

            private int Ip(int at)
            {
                var address = Data.AsSpan(at, 4);
                // 0.0.0.0, 255.255.255.255 and multicast 224.0.0.0/4 are kept.
                if (!address.ContainsAnyExcept((byte)0) || !address.ContainsAnyExcept((byte)255) || address[0] >> 4 == 14)
                    return 0;
                Bytes(IdentifierKind.Address, Map.Replace(IdentifierKind.Address, new IPAddress(address).ToString()))
                    .CopyTo(Data, at);
                return 1;
            }

            private void Checksums(int ihl, bool whole)
            {
                var ip = Data.AsSpan(14);
                // The IP header checksum at offset 10 is always recomputed over ihl bytes.
                Write(ip[10..], Sum(ip[..ihl], 10));
                int length = BinaryPrimitives.ReadUInt16BigEndian(ip[2..]), protocol = ip[9];
                // The mask covers the more-fragments flag and the fragment offset, not DF.
                // Transport checksums are redone only for unfragmented, whole packets whose total
                // length fits in the captured bytes.
                var unfragmented = (BinaryPrimitives.ReadUInt16BigEndian(ip[6..]) & 0x3fff) == 0;
                if (!whole || !unfragmented || length < ihl || length > ip.Length) return;
                var segment = ip[ihl..length];
                // The TCP checksum is at segment offset 16 and the UDP checksum at offset 6. Other
                // protocols keep theirs.
                var at = protocol switch { 6 => 16, 17 => 6, _ => -1 };
                // A UDP checksum of 0 means none was sent.
                if (at < 0 || segment.Length < at + 2 || protocol == 17 && BinaryPrimitives.ReadUInt16BigEndian(segment[at..]) == 0)
                    return;
                // The pseudo-header's protocol and length words are added as one sum. A UDP
                // segment of 13 bytes adds 17 + 13 = 30, as the tests do.
                var pseudo = Add(ip[12..20], (uint)(protocol + segment.Length));
                var sum = Sum(segment, at, pseudo);
                // A computed UDP sum of 0 is sent as 0xffff, since 0 would mean no checksum.
                Write(segment[at..], protocol == 17 && sum == 0 ? (ushort)0xffff : sum);
            }

            // The Internet checksum of data, whose checksum field at `at` counts as zero.
            private static ushort Sum(Span<byte> data, int at, uint start = 0)
            {
                // The old checksum field is zeroed first, so that it does not count in the new
                // sum.
                Write(data[at..], 0);
                var sum = Add(data, start);
                while (sum > 0xffff) sum = (sum & 0xffff) + (sum >> 16);
                return (ushort)~sum;
            }

            private static uint Add(Span<byte> data, uint sum)
            {
                for (var i = 0; i < data.Length; i += 2)
                    sum += (uint)(data[i] << 8 | (i + 1 < data.Length ? data[i + 1] : 0));
                return sum;
            }

            private static void Write(Span<byte> at, ushort value) => BinaryPrimitives.WriteUInt16BigEndian(at, value);
        }
    }
}
