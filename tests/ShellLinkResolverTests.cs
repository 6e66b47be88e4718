/*
 * Builds a minimal shortcut file byte by byte. It checks that ShellLinkResolver joins the local
 * base path and suffix into the target, and that it returns null for a truncated copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PCHealthLab.Diagnostics;
using Xunit;

namespace PCHealthLab.Tests
{
    public class ShellLinkResolverTests
    {
        // A shortcut as the Shell Link format lays it out: header, ID list, LinkInfo with a local
        // base path and a common path suffix.
        private static byte[] Shortcut(string basePath, string suffix)
        {
            // The header is 0x4C bytes long and starts with its own size.
            var header = new byte[0x4C];
            BitConverter.GetBytes(0x4C).CopyTo(header, 0);
            // The LinkFlags at offset 0x14: 0x1 says an ID list follows and 0x2 says a LinkInfo
            // block follows.
            BitConverter.GetBytes(0x1 | 0x2).CopyTo(header, 0x14);
            // A 2-byte size of 6, then one 4-byte item and a 2-byte zero terminator. The reader
            // must therefore skip 8 bytes to reach LinkInfo.
            byte[] idList = { 6, 0, 4, 0, 1, 2, 0, 0 };
            byte[] basePathBytes = Encoding.ASCII.GetBytes(basePath + "\0");
            byte[] suffixBytes = Encoding.ASCII.GetBytes(suffix + "\0");
            int headerSize = 0x1C;
            var info = new byte[headerSize + basePathBytes.Length + suffixBytes.Length];
            BitConverter.GetBytes(info.Length).CopyTo(info, 0);
            BitConverter.GetBytes(headerSize).CopyTo(info, 4);
            // Flag 1 marks that a local base path is present. Its offset at 0x10 points right
            // after the 0x1C header. The suffix offset at 0x18 follows the base path and its
            // terminator.
            BitConverter.GetBytes(1).CopyTo(info, 8);
            BitConverter.GetBytes(headerSize).CopyTo(info, 0x10);
            BitConverter.GetBytes(headerSize + basePathBytes.Length).CopyTo(info, 0x18);
            basePathBytes.CopyTo(info, headerSize);
            suffixBytes.CopyTo(info, headerSize + basePathBytes.Length);
            return header.Concat(idList).Concat(info).ToArray();
        }

        [Fact]
        public void ResolvesTheLocalTargetAndRejectsBrokenFiles()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lnk");
            try
            {
                byte[] link = Shortcut(@"C:\Program Files\Tool\", "tool.exe");
                File.WriteAllBytes(path, link);
                Assert.Equal(@"C:\Program Files\Tool\tool.exe", ShellLinkResolver.ResolveTarget(path));

                // 0x50 bytes keep the 0x4C header and only half of the ID list, so this file must
                // be rejected.
                File.WriteAllBytes(path, link.Take(0x50).ToArray());
                Assert.Null(ShellLinkResolver.ResolveTarget(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
