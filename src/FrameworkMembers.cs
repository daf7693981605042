using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AurifiLauncher;

// .NET 8 members that Program calls and that .NET Framework 4.8 lacks, under the names that Program uses.
static class FrameworkMembers
{
    extension(Environment)
    {
        // Milliseconds as Stopwatch ticks over ticks per millisecond. With a Frequency of
        // 10,000,000 the divisor is 10,000.
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Marshal)
    {
        public static string? PtrToStringUTF8(nint pointer)
        {
            // A zero pointer gives null, not an empty string.
            if (pointer == 0) return null;
            // The memory must end in a zero byte. Only the bytes before the first one are decoded.
            int length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(StringSplitOptions)
    {
        // 2 is the value .NET 8 gives TrimEntries. The Split below strips it before the Framework
        // sees it.
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string text)
    {
        // string.Split of .NET Framework and Mono refuses TrimEntries, so it is done here.
        public string[] Split(char separator, int count, StringSplitOptions options)
        {
            // Empty entries are dropped before trimming, so a part made only of spaces comes back
            // as an empty string.
            string[] parts = text.Split([separator], count, options & ~StringSplitOptions.TrimEntries);
            return (options & StringSplitOptions.TrimEntries) == 0 ? parts : Array.ConvertAll(parts, part => part.Trim());
        }
    }
}
