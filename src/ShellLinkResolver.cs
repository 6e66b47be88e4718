using System;
using System.IO;
using System.Text;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// Reads the target path out of a .lnk file (the Shell Link binary format) without COM: the
    /// header, the optional ID list, then the LinkInfo block's local base path and common path
    /// suffix.
    /// </summary>
    internal static class ShellLinkResolver
    {
        private const int HeaderSize = 0x4C;
        private const uint HasLinkTargetIdList = 0x1;
        private const uint HasLinkInfo = 0x2;
        private const uint VolumeIdAndLocalBasePath = 0x1;

        /// <summary>The target of the shortcut, or null when the file is unreadable, malformed or
        /// points at no local path (a network share or a shell item only).</summary>
        public static string ResolveTarget(string path)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (data.Length < HeaderSize || BitConverter.ToUInt32(data, 0) != HeaderSize) return null;
                uint linkFlags = BitConverter.ToUInt32(data, 0x14);
                if ((linkFlags & HasLinkInfo) == 0) return null;

                int offset = HeaderSize;
                // The ID list is a shell item chain; only its size is needed to step over it.
                if ((linkFlags & HasLinkTargetIdList) != 0)
                    offset += 2 + BitConverter.ToUInt16(data, offset);

                int headerSize = BitConverter.ToInt32(data, offset + 4);
                uint infoFlags = BitConverter.ToUInt32(data, offset + 8);
                if ((infoFlags & VolumeIdAndLocalBasePath) == 0) return null;

                // Headers of 0x24 bytes or more also carry Unicode offsets, which are preferred
                // over the ANSI ones where set.
                int unicodeBase = headerSize >= 0x24 ? BitConverter.ToInt32(data, offset + 0x1C) : 0;
                int unicodeSuffix = headerSize >= 0x24 ? BitConverter.ToInt32(data, offset + 0x20) : 0;
                string basePath = unicodeBase > 0
                    ? ReadUnicode(data, offset + unicodeBase)
                    : ReadAnsi(data, offset + BitConverter.ToInt32(data, offset + 0x10));
                string suffix = unicodeSuffix > 0
                    ? ReadUnicode(data, offset + unicodeSuffix)
                    : ReadAnsi(data, offset + BitConverter.ToInt32(data, offset + 0x18));
                string target = basePath + suffix;
                return target.Length == 0 ? null : target;
            }
            catch
            {
                return null;
            }
        }

        private static string ReadAnsi(byte[] data, int start)
        {
            int end = Array.IndexOf(data, (byte)0, start);
            if (end < 0) throw new InvalidDataException("unterminated string");
            return Encoding.Default.GetString(data, start, end - start);
        }

        private static string ReadUnicode(byte[] data, int start)
        {
            int end = start;
            while (end + 1 < data.Length && (data[end] != 0 || data[end + 1] != 0)) end += 2;
            if (end + 1 >= data.Length) throw new InvalidDataException("unterminated string");
            return Encoding.Unicode.GetString(data, start, end - start);
        }
    }
}
