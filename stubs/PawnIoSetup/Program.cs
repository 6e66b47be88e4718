// Stand-in for the PawnIO driver installer (PawnIO_setup.exe), a device driver's setup that is
// not rebuilt: on "-install -silent" it records the install where the real one does, the PawnIO
// uninstall key with a DisplayVersion (this assembly's version), and exits 0.
using System;
using Microsoft.Win32;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "-install" || args[1] != "-silent")
        {
            Console.Error.WriteLine("usage: PawnIO_setup -install -silent");
            return 87;
        }
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO"))
        {
            key.SetValue("DisplayName", "PawnIO");
            key.SetValue("DisplayVersion", typeof(Program).Assembly.GetName().Version.ToString(3));
        }
        Console.WriteLine("PawnIO installed.");
        return 0;
    }
}
