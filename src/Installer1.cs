/*
 * Removes and reinstalls a PCI device driver during an installer run; the RunInstaller attribute
 * lets installer tools find this class and call it. Install and Uninstall each scan ten instance
 * subkeys of one device class under the local machine registry, stop at the first whose
 * MatchingDeviceId equals a fixed hardware id ignoring case, and read its InfPath. Both then stop
 * a service, remove the device and, when an INF was found, remove that driver package and its
 * files. Install then adds the package from a fixed folder. Each external tool is waited on before
 * the next step starts.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;

namespace setup
{
  	[RunInstallerAttribute(true)]
	public partial class Installer1 : Installer
	{
        private IContainer components;

        public Installer1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposes the container made in InitializeComponent, but only on an explicit dispose,
        /// then lets the base class release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
        }

        /// <summary>
        /// The base Install runs first, then the old driver is cleaned up and the new package is
        /// added.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string infPath = null;
            string hwid = null;

            string KeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{" + @"63B1F11D-C727-4d95-8338-A3D7E3F40416" + @"}\0000";
            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
            // This first handle is closed at the start of the first loop pass, which opens the
            // same key again.
            Microsoft.Win32.RegistryKey subKey = localMachine.OpenSubKey(KeyPath);
            // Index 0 to 9 gives the subkeys 0000 to 0009; a missing subkey is skipped and the
            // search goes on.
            for (int index = 0; index < 10; index++)
            {
                KeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{" + @"63B1F11D-C727-4d95-8338-A3D7E3F40416" + @"}\000" + index.ToString();
                if (subKey != null) subKey.Close();
                subKey = localMachine.OpenSubKey(KeyPath);
                if (subKey != null)
                {
                    hwid = (string)subKey.GetValue("MatchingDeviceId");
                    // The third argument makes the match ignore case. On a match the loop breaks,
                    // so subKey stays open until the Close after the loop.
                    if (hwid != null && string.Compare(hwid, "PCI\\VEN_13FE&DEV_5572", true) == 0)
                    {
                        infPath = (string)subKey.GetValue("InfPath");
                        break;
                    }
                }
            }
            // If no subkey matched, infPath stays null and only the service stop and device
            // removal run.
            if (subKey != null) subKey.Close();

            // uninstall driver
            System.Diagnostics.Process.Start("sc.exe", "stop \"CODESYS Control RTE V3\"").WaitForExit();
            // Waiting for exit keeps the steps in order: the service is stopped before the device
            // is removed, and the package is removed before the new one is added.
            System.Diagnostics.Process.Start("devcon.exe", "/r remove \"PCI\\VEN_13FE&DEV_5572\"").WaitForExit();
            if (infPath != null)
            {
                // Only the text before the first dot is kept, so InfPath "oem12.inf" gives
                // "oem12", which is used for "oem12.inf" and "oem12.PNF" in the Windows inf
                // folder.
                string[] infNameParts = infPath.Split('.');
                System.Diagnostics.Process.Start("pnputil.exe", "-f -r " + infNameParts[0] + ".inf").WaitForExit();
                System.IO.File.Delete(@"C:\Windows\inf\" + infNameParts[0] + ".inf");
                System.IO.File.Delete(@"C:\Windows\inf\" + infNameParts[0] + ".PNF");
                System.IO.File.Delete(@"C:\Windows\System32\APAXBus5400PropPage.dll");
                System.IO.File.Delete(@"C:\Windows\System32\drivers\APAXBUS5400.sys");
                System.IO.File.Delete(@"C:\Windows\System32\drivers\AdvApaxBusFilter.sys");
            }

            // install new driver
            System.Diagnostics.Process.Start("pnputil.exe", "-i -a \"C:\\Program Files\\Advantech\\ApaxDrv\\" + "APAXBUS5400.inf\"").WaitForExit();
        }

        /// <summary>
        /// Runs the same search and removal steps as Install but adds no new package, so the device
        /// is left without this driver.
        /// </summary>
        public override void Uninstall(IDictionary stateSaver)
        {
            base.Uninstall(stateSaver);

            string infPath = null;
            string hwid = null;

            string KeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{" + @"63B1F11D-C727-4d95-8338-A3D7E3F40416" + @"}\0000";
            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey subKey = localMachine.OpenSubKey(KeyPath);
            for (int index = 0; index < 10; index++)
            {
                KeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{" + @"63B1F11D-C727-4d95-8338-A3D7E3F40416" + @"}\000" + index.ToString();
                if (subKey != null) subKey.Close();
                subKey = localMachine.OpenSubKey(KeyPath);
                if (subKey != null)
                {
                    hwid = (string)subKey.GetValue("MatchingDeviceId");
                    if (hwid != null && string.Compare(hwid, "PCI\\VEN_13FE&DEV_5572", true) == 0)
                    {
                        infPath = (string)subKey.GetValue("InfPath");
                        break;
                    }
                }
            }
            if (subKey != null) subKey.Close();

            // uninstall driver
            System.Diagnostics.Process.Start("sc.exe", "stop \"CODESYS Control RTE V3\"").WaitForExit();
            System.Diagnostics.Process.Start("devcon.exe", "/r remove \"PCI\\VEN_13FE&DEV_5572\"").WaitForExit();
            if (infPath != null)
            {
                string[] infNameParts = infPath.Split('.');
                System.Diagnostics.Process.Start("pnputil.exe", "-f -r " + infNameParts[0] + ".inf").WaitForExit();
                System.IO.File.Delete(@"C:\Windows\inf\" + infNameParts[0] + ".inf");
                System.IO.File.Delete(@"C:\Windows\inf\" + infNameParts[0] + ".PNF");
                System.IO.File.Delete(@"C:\Windows\System32\APAXBus5400PropPage.dll");
                System.IO.File.Delete(@"C:\Windows\System32\drivers\APAXBUS5400.sys");
                System.IO.File.Delete(@"C:\Windows\System32\drivers\AdvApaxBusFilter.sys");
            }
        }
    }
}
