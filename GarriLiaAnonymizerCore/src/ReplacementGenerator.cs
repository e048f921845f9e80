using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace GarriLia.Anonymizer.Core
{
    public enum Treatment { Network, Application, Custom }

    public static class ReplacementGenerator
    {
        /// <summary>
        /// The n-th replacement (n from 1) for an original of the kind: an address from the benchmarking
        /// range 198.18.0.0/15, a locally administered MAC, or for a custom value n padded with 'x' to the
        /// original's length in UTF-8 bytes, so that it can be written over the original inside a packet.
        /// </summary>
        public static string Generate(IdentifierKind kind, string original, int n) => kind switch
        {
            IdentifierKind.Address => $"198.{18 + (n >> 16)}.{n >> 8 & 0xff}.{n & 0xff}",
            IdentifierKind.Device => $"02:00:00:{n >> 16 & 0xff:x2}:{n >> 8 & 0xff:x2}:{n & 0xff:x2}",
            IdentifierKind.Custom => Fit(n.ToString(), Encoding.UTF8.GetByteCount(original)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

        private static string Fit(string digits, int length) =>
            digits.Length >= length ? digits[^length..] : digits.PadLeft(length, 'x');
    }

    internal static class NativeLinks
    {
        /// <summary>
        /// Returns false on failure; SetLastError keeps the Win32 error code readable.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateHardLink(string fileName, string existingFileName, nint securityAttributes);
    }
}
