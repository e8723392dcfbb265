/*
 * Renames an installed product's entries in the Windows uninstall list by writing a new name into
 * several local-machine registry keys. Main hands the arguments to Run. Run takes the edition from
 * the first command-line argument or, failing that, from the Edition value under the company key.
 * It then reads the version and the 64-bit flag from the product key. Next it builds four key
 * paths from the matching MSI product code and its packed form from ConstructClassesKey, and
 * writes the same name string to each key that opens. The instance fields carry these results
 * between steps, and the exit code is 0, or -1 when the edition or version is missing or an
 * unguarded registry step throws.
 */
using Microsoft.Win32;

using System;
using System.Text;


namespace ARP_Modifier
{
    class Program
    {
        /// <summary>
        /// Run uses one of these two product codes depending on whether a Version64 value was
        /// found: the 64-bit one when it was, the 32-bit one otherwise.
        /// </summary>
        public const string GUID_MSI_32 = "{8C284678-3F62-48F1-8B2C-2B102D2D6867}";
        public const string GUID_MSI_64 = "{CAF3E4B8-B35F-4188-BCEC-34CE2D41323C}";

        public const string REG_MIRILIX_KEY_BASE = "SOFTWARE\\Mirilix Software";
        public const string REG_MIRILIX_PBPDF_KEY_BASE = "SOFTWARE\\Mirilix Software\\Pushbutton PDF";
        /// <summary>
        /// {0} takes an optional Wow6432Node prefix, {1} an optional InstallShield_ prefix and {2}
        /// the braced product code; for the 64-bit InstallShield key this gives
        /// SOFTWARE\Wow6432Node\Microsoft\...\Uninstall\InstallShield_{code}.
        /// </summary>
        public const string REG_UNINSTALL_KEY_BASE_FORMAT = @"SOFTWARE\{0}Microsoft\Windows\CurrentVersion\Uninstall\{1}{2}";
        public const string REG_WOW6432NODE = "Wow6432Node\\";
        public const string REG_INSTALLSHIELD = "InstallShield_";
        /// <summary>
        /// The packed product code from ConstructClassesKey is appended directly after the trailing
        /// backslash.
        /// </summary>
        public const string REG_SECONDARY_ARP_KEY_BASE = "SOFTWARE\\Classes\\Installer\\Products\\";
        /// <summary>
        /// {0} is the packed product code; S-1-5-18 is the LocalSystem SID, under which per-machine
        /// installs record their properties.
        /// </summary>
        public const string REG_USERDATA_KEY_FORMAT = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\{0}\InstallProperties";

        public const string REG_DISPLAY_NAME = "DisplayName";
        public const string REG_PRODUCT_NAME = "ProductName";
        public const string REG_VERSION            = "Version";
        public const string REG_VERSION_64         = "Version64";
        public const string REG_VERSION_INTL       = "International";
        public const string REG_PRODUCT_CHOICE     = "Edition";


        /// <summary>
        /// Arguments are edition, platform, international tag and major version; each non-empty
        /// piece carries its own trailing space, so empty pieces leave no double spaces.
        /// </summary>
        public const string PROD_NAME_FORMAT = "Mirilix Revu {0}{1}{2}{3}";

        /// <summary>
        /// The trailing space belongs to the display name; comparisons against registry text trim
        /// it and lower-case it first.
        /// </summary>
        public const string STANDARD_EDITION = "Standard ";
        public const string CAD_EDITION = "CAD ";
        public const string EXTREME_EDITION = "eXtreme ";
        public const string X64 = "x64";

        /// <summary>
        /// Set once per Run from the registry and command line; the string fields start empty, and
        /// empty means "not found" for edition and version.
        /// </summary>
        private bool m_bIs64bit = false;
        private bool m_bInternational = false;

        private string m_s64bit = "";
        private string m_sProdEdition = "";
        private string m_sVersion = "";


        /// <summary>
        /// Filled at the start of Run with the packed forms of the two product codes.
        /// </summary>
        private string m_sKeyMsi32 = string.Empty;
        private string m_sKeyMsi64 = string.Empty;

        public Program()
        {
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Run's return value becomes the process exit code.
            Program main = new Program();
            return main.Run(args);
        }

        /// <summary>
        /// Converts a braced GUID to the packed form that Windows Installer uses for key names. The
        /// first three groups are reversed whole, and every two-character pair of the last two
        /// groups is reversed. For example, {12345678-ABCD-EF01-2345-6789ABCDEF01} becomes
        /// 87654321DCBA10FE325476 98BADCFE10 without the space. The input needs five dash-separated
        /// groups of 8-4-4-4-12 characters, or Substring throws.
        /// </summary>
        static string ConstructClassesKey(string pGUID)
        {
            char[] charsToTrim = { '{', '}' };
            char[] separator = { '-' };

            string[] splitGUID = pGUID.Trim(charsToTrim).Split(separator);

            StringBuilder key = new StringBuilder();
            key.Append(ReverseString(splitGUID[0]));
            key.Append(ReverseString(splitGUID[1]));
            key.Append(ReverseString(splitGUID[2]));
            key.Append(ReverseString(splitGUID[3].Substring(0, 2)));
            key.Append(ReverseString(splitGUID[3].Substring(2, 2)));
            key.Append(ReverseString(splitGUID[4].Substring(0, 2)));
            key.Append(ReverseString(splitGUID[4].Substring(2, 2)));
            key.Append(ReverseString(splitGUID[4].Substring(4, 2)));
            key.Append(ReverseString(splitGUID[4].Substring(6, 2)));
            key.Append(ReverseString(splitGUID[4].Substring(8, 2)));
            key.Append(ReverseString(splitGUID[4].Substring(10, 2)));

            return key.ToString();
        }

        /// <summary>
        /// Reverses the characters of the input; ConstructClassesKey relies on it for both whole
        /// groups and two-character pairs.
        /// </summary>
        static string ReverseString(string pStringToReverse)
        {
            char[] charArray = pStringToReverse.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }

        /// <summary>
        /// The steps run in a fixed order: the edition is resolved first, then the version, then
        /// the paths, then the writes. Each early step can end the run with -1 before any key is
        /// written.
        /// </summary>
        private int Run(string[] args)
        {
            RegistryKey key = null;

            try
            {
                m_sKeyMsi32 = ConstructClassesKey(GUID_MSI_32);
                m_sKeyMsi64 = ConstructClassesKey(GUID_MSI_64);

                bool clearARP = false; //This is useful for managed deployment scenarios so multiple Revu editions are co-installable.

                //(Re)Load command line
                if (args.Length > 0)
                {
                    try
                    {
                        // Only the first argument is read. Names are matched case-insensitively
                        // and numbers exactly, and an unrecognized argument leaves the edition
                        // empty so the registry decides.
                        string sCmdProd = args[0];
                        if (sCmdProd.ToLower() == "standard" || sCmdProd == "0")
                        {
                            m_sProdEdition = STANDARD_EDITION;
                        }
                        else if (sCmdProd.ToLower() == "cad" || sCmdProd == "1")
                        {
                            m_sProdEdition = CAD_EDITION;
                        }
                        else if (sCmdProd.ToLower() == "extreme" || sCmdProd == "2")
                        {
                            m_sProdEdition = EXTREME_EDITION;
                        }
                        else if (sCmdProd.ToLower() == "clear" || sCmdProd == "-1")
                        {
                            // With "clear" the edition stays empty, so the shown name drops the
                            // edition word, e.g. "Mirilix Revu x64 20".
                            clearARP = true;
                        }
                    }
                    catch
                    {
                    }
                }

                //(Re)Load Registry in case the installer machinery has told us something new.
                if(!clearARP && m_sProdEdition == "")
                {
                    // Reached only when the command line gave no edition and did not ask to clear
                    // it; the company key is opened read-only.
                    key = Registry.LocalMachine.OpenSubKey(REG_MIRILIX_KEY_BASE, false);
                    if (key != null)
                    {
                        string sProdChoice = key.GetValue(REG_PRODUCT_CHOICE).ToString();
                        if (sProdChoice != null)
                        {
                            // Accepts either the number or the edition word, so "1", "cad" or
                            // "CAD" all select CAD_EDITION.
                            if (sProdChoice == "0" || sProdChoice.ToLower() == STANDARD_EDITION.ToLower().Trim())
                            {
                                m_sProdEdition = STANDARD_EDITION;
                            }
                            else if (sProdChoice == "1" || sProdChoice.ToLower() == CAD_EDITION.ToLower().Trim())
                            {
                                m_sProdEdition = CAD_EDITION;
                            }
                            else if (sProdChoice == "2" || sProdChoice.ToLower() == EXTREME_EDITION.ToLower().Trim())
                            {
                                m_sProdEdition = EXTREME_EDITION;
                            }
                        }

                        // The International value has to exist as a DWORD; otherwise the cast
                        // throws and the outer catch returns -1.
                        m_bInternational = (Int32)key.GetValue(REG_VERSION_INTL) == 0 ? false : true;

                        key.Close();
                    }
                }
                // Clearing is the only way to continue with an empty edition.
                if(!clearARP && m_sProdEdition == "")
                {
                    return -1;
                }

                key = Registry.LocalMachine.OpenSubKey(REG_MIRILIX_PBPDF_KEY_BASE, false);
                if (key != null)
                {
                    string[] values = key.GetValueNames();
                    // Value names are checked in the order the registry returns them. Version64
                    // sets the 64-bit flag and stops the loop. Version is taken only when its text
                    // is not "x64", so whichever qualifying name comes first wins.
                    foreach (string value in values)
                    {
                        if (value == REG_VERSION_64)
                        {
                            m_bIs64bit = true;
                            m_s64bit = "x64 ";

                            m_sVersion = (string)key.GetValue(REG_VERSION_64);
                            break;
                        }
                        else if (value == REG_VERSION)
                        {
                            string sTempVersion = (string)key.GetValue(REG_VERSION);
                            if (sTempVersion != X64)
                            {
                                m_sVersion = sTempVersion;
                                break;
                            }
                        }

                    }
                    key.Close();
                }

                // Without a version there is no name to write, so nothing is changed.
                if (m_sVersion == "")
                {
                    return -1;
                }

                //Connfigure the registry path for the current platform.
                string sUninstallKeyBase = "";
                string sInstallShieldKeyBase = "";
                string sSecondaryArpKeyBase = "";
                string sUserdataKeyBase = "";

                // On 64-bit the MSI uninstall key is native while the InstallShield key sits under
                // Wow6432Node; on 32-bit both use the native path.
                if (m_bIs64bit)
                {
                    sUninstallKeyBase = string.Format(REG_UNINSTALL_KEY_BASE_FORMAT, "", "", GUID_MSI_64);
                    sInstallShieldKeyBase = string.Format(REG_UNINSTALL_KEY_BASE_FORMAT, REG_WOW6432NODE, REG_INSTALLSHIELD, GUID_MSI_64);

                    sSecondaryArpKeyBase = REG_SECONDARY_ARP_KEY_BASE + m_sKeyMsi64;
                    sUserdataKeyBase = string.Format(REG_USERDATA_KEY_FORMAT, m_sKeyMsi64);
                }
                else
                {
                    sUninstallKeyBase = string.Format(REG_UNINSTALL_KEY_BASE_FORMAT, "", "", GUID_MSI_32);
                    sInstallShieldKeyBase = string.Format(REG_UNINSTALL_KEY_BASE_FORMAT, "", REG_INSTALLSHIELD, GUID_MSI_32);

                    sSecondaryArpKeyBase = REG_SECONDARY_ARP_KEY_BASE + m_sKeyMsi32;
                    sUserdataKeyBase = string.Format(REG_USERDATA_KEY_FORMAT, m_sKeyMsi32);
                }

                string sInternational = "";
                if (m_bInternational)
                {
                    sInternational = "International ";
                }

                char[] versionSeparator = { '.' };
                // Only the major version is kept, e.g. "20.1.3" becomes "20".
                m_sVersion = m_sVersion.Split(versionSeparator)[0];


                //Now that we know what platform we are on, we can modify the ARP
                try
                {
                    //Primary ARP Key
                    key = Registry.LocalMachine.OpenSubKey(sUninstallKeyBase, true);
                    // The key is opened writable; a missing key is skipped, and the surrounding
                    // catch stops a write failure from aborting the later keys.
                    if (key != null)
                    {
                        // Example result: "Mirilix Revu CAD x64 International 20".
                        key.SetValue(REG_DISPLAY_NAME, string.Format(PROD_NAME_FORMAT, m_sProdEdition, m_s64bit, sInternational, m_sVersion), RegistryValueKind.String);
                        key.Close();
                    }
                }
                catch
                {
                    //Nothing to do if there is an issue.
                }
                try
                {
                    //Secondary ARP Key
                    key = Registry.LocalMachine.OpenSubKey(sInstallShieldKeyBase, true);
                    // No null check here: a missing key makes SetValue throw, and the catch
                    // swallows it so the remaining writes still run.
                    key.SetValue(REG_DISPLAY_NAME, string.Format(PROD_NAME_FORMAT, m_sProdEdition, m_s64bit, sInternational, m_sVersion), RegistryValueKind.String);
                    key.Close();
                }
                catch
                {
                    //Nothing to do if there is an issue.
                }

                // Unlike the two writes above, failures from here on are not caught locally, so an
                // access error ends the run with -1 through the outer catch.
                key = Registry.LocalMachine.OpenSubKey(sSecondaryArpKeyBase, true);
                if (key != null)
                {
                    // This key holds the name under ProductName rather than DisplayName.
                    key.SetValue(REG_PRODUCT_NAME, string.Format(PROD_NAME_FORMAT, m_sProdEdition, m_s64bit, sInternational, m_sVersion), RegistryValueKind.String);
                    key.Close();
                }

                key = Registry.LocalMachine.OpenSubKey(sUserdataKeyBase, true);
                if (key != null)
                {
                    key.SetValue(REG_DISPLAY_NAME, string.Format(PROD_NAME_FORMAT, m_sProdEdition, m_s64bit, sInternational, m_sVersion), RegistryValueKind.String);
                    key.Close();
                }
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Closes a key left open when an exception struck between opening and closing it;
                // errors from Close are ignored.
                if (key != null)
                {
                    try
                    {
                        key.Close();
                    }
                    catch
                    {
                    }
                }
            }

            // Reached when every step either succeeded or was skipped.
            return 0;
        }
    }
}
