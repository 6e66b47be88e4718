// Part of the stand-ins: locates the stand-in machine, the folder named by STANDIN_MACHINE.
using System;
using System.IO;

namespace PCHealthLab.Stubs
{
    internal static class Machine
    {
        /// <summary>A path inside the stand-in machine folder, read anew at each call.</summary>
        public static string File(string relative) =>
            Path.Combine(Environment.GetEnvironmentVariable("STANDIN_MACHINE") ?? "", relative);

        /// <summary>A file or folder of this computer's hardware (proc/..., sys/...): the machine
        /// folder's copy when it has one, else the real one.</summary>
        public static string Hardware(string relative)
        {
            string own = File(relative);
            return System.IO.File.Exists(own) || Directory.Exists(own) ? own : "/" + relative;
        }
    }
}
