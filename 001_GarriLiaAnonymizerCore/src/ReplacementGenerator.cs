using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GarriLia.Anonymizer.Core
{
    public enum Treatment { Network, Application, Custom }

    internal static class NativeLinks
    {
        /// <summary>
        /// Returns false on failure; SetLastError keeps the Win32 error code readable.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateHardLink(string fileName, string existingFileName, nint securityAttributes);
    }
}
