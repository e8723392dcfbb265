/*
 * Tests that run the program's entry point against Mono's file-backed registry and check both its
 * exit code and the product names it writes. The static constructor points Mono at a new temporary
 * folder, and the per-test constructor wipes HKLM\SOFTWARE, so every test starts from an empty
 * tree. Each test seeds version and edition values plus the four name entries (all set to
 * OLD_NAME), calls RunProgram, then reads the entries back with AssertNames or Read.
 */
using Microsoft.Win32;

using System;
using System.IO;
using System.Reflection;
using Xunit;


namespace ARP_Modifier.Tests
{
    /// <summary>
    /// Runs the program through its entry point against Mono's file-backed registry, kept in a
    /// fresh temporary folder, and reads the four product names back.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Each GUID is paired with a packed constant that names its Classes and UserData keys; the
        /// 32-bit and 64-bit sets never mix within one test.
        /// </summary>
        const string GUID_MSI_32 = "{8C284678-3F62-48F1-8B2C-2B102D2D6867}";
        const string GUID_MSI_64 = "{CAF3E4B8-B35F-4188-BCEC-34CE2D41323C}";
        const string PACKED_32 = "876482C826F31F84B8C2B201D2D28676";
        const string PACKED_64 = "8B4E3FACF53B8814CBCE43ECD21423C3";
        const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string WOW_UNINSTALL = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string USERDATA = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\";
        const string OLD_NAME = "old name";

        // Path and value name of each entry, in the order Uninstall, InstallShield, Classes, UserData.
        static readonly string[][] Entries64 =
        {
            new[] { UNINSTALL + GUID_MSI_64, "DisplayName" },
            new[] { WOW_UNINSTALL + "InstallShield_" + GUID_MSI_64, "DisplayName" },
            new[] { @"SOFTWARE\Classes\Installer\Products\" + PACKED_64, "ProductName" },
            new[] { USERDATA + PACKED_64 + @"\InstallProperties", "DisplayName" },
        };
        /// <summary>
        /// Unlike Entries64, the InstallShield entry here sits under the plain Uninstall key rather
        /// than under Wow6432Node.
        /// </summary>
        static readonly string[][] Entries32 =
        {
            new[] { UNINSTALL + GUID_MSI_32, "DisplayName" },
            new[] { UNINSTALL + "InstallShield_" + GUID_MSI_32, "DisplayName" },
            new[] { @"SOFTWARE\Classes\Installer\Products\" + PACKED_32, "ProductName" },
            new[] { USERDATA + PACKED_32 + @"\InstallProperties", "DisplayName" },
        };

        static ProgramTests()
        {
            // A new GUID in the folder name keeps separate test runs from sharing registry files.
            string root = Path.Combine(Path.GetTempPath(), "arp-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // This is set in the static constructor so it is in place before any Registry member
            // is touched by these tests.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", root);
        }

        public ProgramTests()
        {
            // xUnit builds a new instance for each test, so this runs before every test; passing
            // false avoids an exception when SOFTWARE does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        }

        static void Set(string path, string name, object value)
        {
            // CreateSubKey creates any missing parent keys along the path, so seeding needs no
            // ordering.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        static void SeedEntries(string[][] entries)
        {
            foreach (string[] entry in entries)
            {
                Set(entry[0], entry[1], OLD_NAME);
            }
        }

        static void SeedEdition(string edition, int international)
        {
            Set(@"SOFTWARE\Mirilix Software", "Edition", edition);
            // Passing an int stores a numeric value rather than a string.
            Set(@"SOFTWARE\Mirilix Software", "International", international);
        }

        static string Read(string[] entry)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(entry[0]))
            {
                // A missing key and a missing value both give null, which lets tests assert that a
                // key was never created.
                return key == null ? null : (string)key.GetValue(entry[1]);
            }
        }

        static int RunProgram(params string[] args)
        {
            // The args array is wrapped in an object[] because the entry point takes one string[]
            // parameter; the cast requires the entry point to return int.
            return (int)Assembly.Load("ARP_Modifier").EntryPoint.Invoke(null, new object[] { args });
        }

        static void AssertNames(string expected, string[][] entries)
        {
            foreach (string[] entry in entries)
            {
                Assert.Equal(expected, Read(entry));
            }
        }

        [Fact]
        public void EditionFromCommandLine_RenamesAllFour64BitEntries()
        {
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version64", "20.1.3");
            SeedEntries(Entries64);

            // The argument "cad" with version "20.1.3" should produce the name "Mirilix Revu CAD
            // x64 20", using only the major part of the version.
            Assert.Equal(0, RunProgram("cad"));

            AssertNames("Mirilix Revu CAD x64 20", Entries64);
        }

        [Theory]
        [InlineData("2")]
        [InlineData("EXTREME")]
        public void EditionFromRegistry_RenamesAllFour32BitEntries(string edition)
        {
            // Both "2" and "EXTREME" are expected to map to "eXtreme", and International = 1 adds
            // the word "International".
            SeedEdition(edition, 1);
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version", "20.1.3");
            SeedEntries(Entries32);

            Assert.Equal(0, RunProgram());

            AssertNames("Mirilix Revu eXtreme International 20", Entries32);
        }

        [Fact]
        public void Clear_DropsTheEditionWord()
        {
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version64", "20.1.3");
            SeedEntries(Entries64);

            Assert.Equal(0, RunProgram("clear"));

            AssertNames("Mirilix Revu x64 20", Entries64);
        }

        [Fact]
        public void NoEditionFound_ReturnsMinusOneAndRenamesNothing()
        {
            SeedEdition("Professional", 0);
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version64", "20.1.3");
            SeedEntries(Entries64);

            // An unrecognised argument falls back to the registry, where "Professional" is not
            // expected to match, so the test expects -1 and unchanged names.
            Assert.Equal(-1, RunProgram("bogus"));

            AssertNames(OLD_NAME, Entries64);
        }

        [Fact]
        public void NoVersionFound_ReturnsMinusOneAndRenamesNothing()
        {
            // With Version set to "x64" and no Version64, no usable version exists.
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version", "x64");
            SeedEntries(Entries32);

            Assert.Equal(-1, RunProgram("cad"));

            AssertNames(OLD_NAME, Entries32);
        }

        // A command-line edition leaves International unread; an unknown argument reads the registry.
        [Theory]
        [InlineData("0", "Mirilix Revu Standard x64 20")]
        [InlineData("ExTreme", "Mirilix Revu eXtreme x64 20")]
        [InlineData("-1", "Mirilix Revu x64 20")]
        [InlineData("unknown", "Mirilix Revu CAD x64 International 20")]
        public void ArgumentForms(string arg, string expected)
        {
            SeedEdition("cad", 1);
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version64", "20.1.3");
            SeedEntries(Entries64);

            Assert.Equal(0, RunProgram(arg));

            AssertNames(expected, Entries64);
        }

        [Fact]
        public void VersionOfX64_IsSkippedForVersion64()
        {
            // Version holds "x64", so the test expects "21.0" from Version64 to be used, giving
            // "21".
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version", "x64");
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version64", "21.0");
            SeedEntries(Entries64);

            Assert.Equal(0, RunProgram("1"));

            AssertNames("Mirilix Revu CAD x64 21", Entries64);
        }

        [Fact]
        public void MissingUninstallEntries_StillRenamesInstallerEntries()
        {
            Set(@"SOFTWARE\Mirilix Software\Pushbutton PDF", "Version64", "20.1.3");
            // Only the Classes and UserData entries are seeded; the two Uninstall keys stay
            // absent.
            SeedEntries(new[] { Entries64[2], Entries64[3] });

            Assert.Equal(0, RunProgram("standard"));

            AssertNames("Mirilix Revu Standard x64 20", new[] { Entries64[2], Entries64[3] });
            // Both Uninstall keys must still be missing, so renaming must not create them.
            Assert.Null(Read(Entries64[0]));
            Assert.Null(Read(Entries64[1]));
        }
    }
}
