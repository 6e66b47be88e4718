/*
 * Runs SecurityAutoStartDiagnosticModule against antivirus, firewall and account data written as
 * MOF text. Autostart entries come from the real HKLM Run key and a scheduled-task CSV, and
 * BitLocker states from a CSV. Tests that add Run values delete the whole key in finally. The
 * long-depth test signs a copied program through Signing to check the unsigned-autostart finding.
 */
using System;
using System.IO;
using Microsoft.Win32;
using PCHealthLab.Core;
using PCHealthLab.Diagnostics;
using Xunit;
using static PCHealthLab.Tests.TestMachine;

namespace PCHealthLab.Tests
{
    public class SecurityTests
    {
        /// <summary>
        /// The machine-wide Run key in the real registry. The tests create it and delete it in
        /// finally.
        /// </summary>
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void ReportsAntivirusFirewallAndGuestAccountFromWmi()
        {
            using (var machine = new TestMachine())
            {
                // Defender has its engine enabled, but real-time protection is off and its
                // definitions are 40 days old.
                machine.Write("wmi/root/Microsoft/Windows/Defender.mof", "instance of MSFT_MpComputerStatus { AntivirusEnabled = true; RealTimeProtectionEnabled = false; AntivirusSignatureAge = 40; };");
                // In hex the product states are 0x060100 for Windows Defender and 0x041000 for
                // Acme AV. Only Acme AV is expected to count as active.
                machine.Write("wmi/root/SecurityCenter2.mof",
                    "instance of AntiVirusProduct { displayName = \"Windows Defender\"; productState = 393472; };\n" +
                    "instance of AntiVirusProduct { displayName = \"Acme AV\"; productState = 266240; };\n");
                machine.Write("wmi/root/StandardCimv2.mof",
                    "instance of MSFT_NetFirewallProfile { Name = \"Domain\"; Enabled = true; };\n" +
                    "instance of MSFT_NetFirewallProfile { Name = \"Public\"; Enabled = false; };\n");
                // There are three accounts: a non-local Guest that is disabled, a disabled
                // Administrator, and a local, enabled guest in lower case. Only the last one is
                // enabled, so it is what the guest finding rests on.
                machine.Write("wmi/root/CIMV2.mof",
                    "instance of Win32_UserAccount { Name = \"Guest\"; LocalAccount = false; Disabled = true; };\n" +
                    "instance of Win32_UserAccount { Name = \"Administrator\"; LocalAccount = true; Disabled = true; };\n" +
                    "instance of Win32_UserAccount { Name = \"guest\"; LocalAccount = true; Disabled = false; };\n");

                var report = Run(new SecurityAutoStartDiagnosticModule(), TestDepth.Quick);

                var antivirus = Find(report, "security.antivirus");
                Assert.Equal("Real-time protection is provided by Acme AV (Windows Defender is off)", antivirus.Title);
                // Another active product covers real-time protection, so Defender being off still
                // rates Ok.
                Assert.Equal(FindingSeverity.Ok, antivirus.Severity);
                // Defender's stale definitions do not matter once another engine has taken over.
                Assert.DoesNotContain(report.Findings, f => f.Id == "security.antivirus-signatures");
                var firewall = Find(report, "security.firewall");
                // Only profiles with Enabled false are listed. Domain is on, so just Public
                // appears.
                Assert.Equal("Windows Firewall is off for: Public", firewall.Title);
                Assert.Equal(FindingSeverity.Critical, firewall.Severity);
                var guest = Find(report, "security.guest-account");
                Assert.Equal("The built-in Guest account is enabled", guest.Title);
            }
        }

        [Fact]
        public void ProductStateDecidesWhetherAThirdPartyProductIsActive()
        {
            using (var machine = new TestMachine())
            {
                machine.Write("wmi/root/SecurityCenter2.mof", "instance of AntiVirusProduct { displayName = \"Acme AV\"; productState = 397568; };");
                // 397568 is 0x061100 in hex, and this state is expected to count as active.
                Assert.Equal("Real-time protection is provided by Acme AV", Find(Run(new SecurityAutoStartDiagnosticModule(), TestDepth.Quick), "security.antivirus").Title);

                // 393472 is 0x060100, the same state Windows Defender had above. It is expected as
                // registered but inactive.
                machine.Write("wmi/root/SecurityCenter2.mof", "instance of AntiVirusProduct { displayName = \"Acme AV\"; productState = 393472; };");
                var inactive = Find(Run(new SecurityAutoStartDiagnosticModule(), TestDepth.Quick), "security.antivirus");
                Assert.Equal("Antivirus registered but not reporting as active: Acme AV", inactive.Title);
                Assert.Equal(FindingSeverity.Warning, inactive.Severity);

                // On (middle pair 10) but with out-of-date definitions (last pair 10) is not active.
                machine.Write("wmi/root/SecurityCenter2.mof", "instance of AntiVirusProduct { displayName = \"Acme AV\"; productState = 397328; };");
                Assert.Equal("Antivirus registered but not reporting as active: Acme AV", Find(Run(new SecurityAutoStartDiagnosticModule(), TestDepth.Quick), "security.antivirus").Title);
            }
        }

        [Fact]
        public void ReportsOrphanedLogonTasksAndUnprotectedBitLockerVolumes()
        {
            using (var machine = new TestMachine())
            using (var run = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                // Installed targets named by an unquoted path with spaces, or through a variable, are not orphans.
                machine.Write("Program Files/Vendor App/app.exe", "");
                // An unquoted path with spaces followed by an argument. The file exists, so this
                // entry must not count as orphaned.
                run.SetValue("VendorApp", machine.Path("Program Files/Vendor App/app.exe") + " /minimized");
                // Makes %ProgramFiles% in the Agent task expand to the machine folder, where the
                // app file exists.
                Environment.SetEnvironmentVariable("ProgramFiles", machine.Path("Program Files"));
                // Updater and Agent have logon triggers and Nightly has a daily one. Updater and
                // Nightly point at files that do not exist.
                machine.Write("scheduled-tasks.csv", "TaskPath,TaskName,State,Execute,Trigger\n" +
                    "\\,Updater,Ready," + machine.Path("gone/updater.exe") + ",MSFT_TaskLogonTrigger\n" +
                    "\\,Agent,Running,%ProgramFiles%/Vendor App/app.exe,MSFT_TaskLogonTrigger\n" +
                    "\\,Nightly,Ready," + machine.Path("gone/nightly.exe") + ",MSFT_TaskDailyTrigger\n");
                machine.Write("bitlocker.csv", "MountPoint,ProtectionStatus,VolumeType\nC:,Off,OperatingSystem\nD:,On,Data\n");
                try
                {
                    var report = Run(new SecurityAutoStartDiagnosticModule(), TestDepth.Quick);

                    // Only the two logon-triggered tasks are counted. Nightly is excluded, so its
                    // missing file does not make a second orphan.
                    Assert.Equal("1 HKLM Run, 2 Scheduled task", Find(report, "security.autostart-count").Detail);
                    var orphaned = Find(report, "security.autostart-orphaned");
                    Assert.StartsWith("1 autostart entry points at a missing file", orphaned.Title);
                    // The entry is named by TaskPath followed by TaskName, here "\" and "Updater".
                    Assert.Contains(@"\Updater (Scheduled task)", orphaned.Detail);
                    var system = Find(report, "security.bitlocker.C:");
                    Assert.Equal("BitLocker on C:: Off", system.Title);
                    // The operating-system volume C: with protection off is a Warning. The
                    // protected data volume D: is Ok.
                    Assert.Equal(FindingSeverity.Warning, system.Severity);
                    Assert.Equal(FindingSeverity.Ok, Find(report, "security.bitlocker.D:").Severity);
                }
                finally
                {
                    // The variable is cleared and the Run key removed even when an assertion
                    // fails.
                    Environment.SetEnvironmentVariable("ProgramFiles", null);
                    Registry.LocalMachine.DeleteSubKeyTree(RunKey);
                }
            }
        }

        [Fact]
        public void LongDepthFlagsUnsignedAutostartTargets()
        {
            using (var machine = new TestMachine())
            using (var run = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                string unsigned = machine.Path("unsigned.exe"), signed = machine.Path("signed.exe");
                // Copies of the test program's own assembly serve as autostart targets. Only one
                // copy is then signed, under the test root, as Example Vendor.
                string program = typeof(MainForm).Assembly.Location;
                File.Copy(program, unsigned);
                File.Copy(program, signed);
                new Signing(machine).Sign(signed, "Example Vendor");
                // The unsigned target is quoted and followed by an argument. The finding names it
                // by its value name and path.
                run.SetValue("Unsigned", "\"" + unsigned + "\" /start");
                run.SetValue("Signed", "\"" + signed + "\"");
                try
                {
                    // The signature check only runs at Long depth.
                    var finding = Find(Run(new SecurityAutoStartDiagnosticModule(), TestDepth.Long), "security.autostart-unsigned");
                    Assert.Equal("1 autostart entry is not digitally signed", finding.Title);
                    Assert.Contains("Unsigned -> " + unsigned, finding.Detail);
                    // signed.exe is a substring of unsigned.exe, so those occurrences are removed
                    // first. Any signed.exe left would mean the signed copy was listed as well.
                    Assert.DoesNotContain("signed.exe", finding.Detail.Replace("unsigned.exe", ""));
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(RunKey);
                }
            }
        }
    }
}
