/*
 * Checks the install and uninstall jobs of Installer1 against a seeded registry class key and
 * seeded files. Each job's tool calls are then compared, in order, with the lines in stubs.log.
 * The static constructor gives the registry a new temp folder and puts the stubs folder first on
 * PATH, so the tools the jobs launch are found there. Each test calls Seed, then Touch for the inf
 * packages it needs, then runs a job and asserts on the log and on which files remain.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using setup;
using Xunit;

namespace tests
{
    // The working directory, PATH and Mono's registry folder belong to the whole process, so the
    // job tests stay in this one class, which xunit runs in turn.
    public class InstallerJobTests
    {
        /// <summary>
        /// Every test deletes and rebuilds this key, so no instance seeded by one test carries over
        /// into the next.
        /// </summary>
        const string ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{63B1F11D-C727-4d95-8338-A3D7E3F40416}";
        const string HardwareId = @"PCI\VEN_13FE&DEV_5572";
        static readonly string[] DriverFiles =
        {
            @"C:\Windows\System32\APAXBus5400PropPage.dll",
            @"C:\Windows\System32\drivers\APAXBUS5400.sys",
            @"C:\Windows\System32\drivers\AdvApaxBusFilter.sys",
        };

        static InstallerJobTests()
        {
            // This runs before any test touches Registry, so every registry read and write goes to
            // a new, empty temp folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            // The folder is four levels up from the output directory, and it is prepended so its
            // tools win over any of the same name later on PATH.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        static string NewFolder()
        {
            // The N format gives 32 hex digits with no braces or hyphens, so each call yields a
            // new folder name.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // Empties the class key, seeds the given instances (name, MatchingDeviceId, InfPath) and
        // moves to a new working directory holding the old driver files.
        static void Seed(params string[][] instances)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);
            foreach (string[] instance in instances)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ClassKey + @"\" + instance[0]))
                {
                    // A null second entry leaves MatchingDeviceId out entirely, as for key 0000 in
                    // the first test.
                    if (instance[1] != null) key.SetValue("MatchingDeviceId", instance[1]);
                    key.SetValue("InfPath", instance[2]);
                }
            }
            // AssertLog reads stubs.log by relative path, so each test's log is looked up in its
            // own new directory.
            Directory.SetCurrentDirectory(NewFolder());
            foreach (string file in DriverFiles) File.WriteAllText(file, "");
        }

        static void Touch(string oem)
        {
            File.WriteAllText(@"C:\Windows\inf\" + oem + ".inf", "");
            File.WriteAllText(@"C:\Windows\inf\" + oem + ".PNF", "");
        }

        // Each tool is awaited, so when a job returns the stand-ins' log holds all its calls in order.
        static void AssertLog(params string[] expected)
        {
            Assert.Equal(expected, File.ReadAllLines("stubs.log"));
        }

        const string Stop = "sc stop CODESYS Control RTE V3";
        const string Remove = @"devcon /r remove PCI\VEN_13FE&DEV_5572";
        const string AddNew = @"pnputil -i -a C:\Program Files\Advantech\ApaxDrv\APAXBUS5400.inf";

        [Fact]
        public void InstallRemovesTheFirstMatchingPackageAndAddsTheNewOne()
        {
            // Key 0000 has no id and key 0001 names another device. Key 0002 matches only in lower
            // case yet is expected to be removed, and key 0003 must then be left alone. So
            // matching ignores case and stops at the first hit.
            Seed(new[] { "0000", null, "oem3.inf" },
                 new[] { "0001", @"PCI\VEN_8086&DEV_1234", "oem4.inf" },
                 new[] { "0002", HardwareId.ToLowerInvariant(), "oem12.inf" },
                 new[] { "0003", HardwareId, "oem13.inf" });
            Touch("oem12");
            Touch("oem13");

            new Installer1().Install(new Hashtable());

            // Only oem12 gets a pnputil removal, and AddNew comes last, after it.
            AssertLog(Stop, Remove, "pnputil -f -r oem12.inf", AddNew);
            Assert.False(File.Exists(@"C:\Windows\inf\oem12.inf"));
            Assert.False(File.Exists(@"C:\Windows\inf\oem12.PNF"));
            Assert.True(File.Exists(@"C:\Windows\inf\oem13.inf"));
            Assert.DoesNotContain(DriverFiles, File.Exists);
        }

        [Fact]
        public void UninstallRemovesTheOldPackageWithoutAddingTheNewOne()
        {
            Seed(new[] { "0000", HardwareId, "oem7.inf" });
            Touch("oem7");

            new Installer1().Uninstall(new Hashtable());

            // These are the same first three steps as Install, but with no AddNew at the end.
            AssertLog(Stop, Remove, "pnputil -f -r oem7.inf");
            Assert.False(File.Exists(@"C:\Windows\inf\oem7.inf"));
            Assert.False(File.Exists(@"C:\Windows\inf\oem7.PNF"));
            Assert.DoesNotContain(DriverFiles, File.Exists);
        }

        [Fact]
        public void InstallFindsNoDeviceBeyondInstanceKey0009()
        {
            // Key 0010 lies past 0009, so the job finds no package. No pnputil removal is logged,
            // oem9.inf stays, and the driver files are left in place.
            Seed(new[] { "0010", HardwareId, "oem9.inf" });
            Touch("oem9");

            new Installer1().Install(new Hashtable());

            AssertLog(Stop, Remove, AddNew);
            Assert.True(File.Exists(@"C:\Windows\inf\oem9.inf"));
            Assert.All(DriverFiles, f => Assert.True(File.Exists(f)));
        }
    }
}
