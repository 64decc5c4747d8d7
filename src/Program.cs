/*
 * Starts the DPL program and, on first runs, registers the .dpl and .dplc file types for the
 * current user, so Explorer opens them with this executable and edits them with the IDE under
 * C:\DPL. Main branches on its arguments. With none, it registers the associations and opens the
 * main form; "-e" opens the form directly; a path ending in .dpl opens in the form; a path ending
 * in .dplc is run by a DPLVM after plugins load from the Plugins folder beside the executable. The
 * per-user blocks in RelateFileType are gated by IsDplUnassociated and IsDplcUnassociated, so they
 * are skipped once those class keys exist.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using Slyde;
using Microsoft.Win32;
using System.Collections;
namespace DPL
{
    public static class Program
    {
        /// <summary>
        /// Win32 shell notification, called with event 0x08000000 (association changed) so Explorer
        /// refreshes icons and handlers after the registry writes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Shell32.dll",
            CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId,
           uint UFlags, IntPtr dwItem1, IntPtr dwItem2);
        /// <summary>
        /// Writes two layers of registration. The first is per-user keys for .dpl and .dplc with
        /// fixed C:\DPL icon and IDE paths. The second is a ProgID named fileTypeName under
        /// HKEY_CLASSES_ROOT, with icon resource icoIndex of DPL.dll beside the executable, and
        /// fileExt pointed at it. Main calls this twice; on the first call both per-user blocks
        /// run, and on the second only the ProgID part is redone.
        /// </summary>
        public static void RelateFileType(string fileExt, string fileTypeName, string fileTypeDesc, string icoIndex)
        {
            // IsDplUnassociated checks the per-user .dpl class key, so this whole
            // block runs only until that key exists.
            if(IsDplUnassociated())
            {
                Microsoft.Win32.RegistryKey dplkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\.dpl");
                Microsoft.Win32.RegistryKey dplapplication = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\Applications\\DPLVM.exe");

                Microsoft.Win32.RegistryKey win10HistoryLock = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.dpl");

                // %1 is replaced by the opened file's path; the executable path is quoted so
                // spaces in it survive.
                string runexe = "\"" + Application.ExecutablePath + "\" %1";
                string editexe = "\"" + "C:\\DPL" + "\\DPLIDE.EXE\" %1";
                string icoexe = "C:\\DPL\\DPLICO.ico";

                dplkey.CreateSubKey("DefaultIcon").SetValue("", icoexe);
                dplkey.CreateSubKey("PerceivedType").SetValue("", "Text");
                dplkey.CreateSubKey("shell\\open\\command").SetValue("", runexe);
                dplkey.CreateSubKey("shell\\edit\\command").SetValue("", editexe);

                dplapplication.CreateSubKey("DefaultIcon").SetValue("", icoexe);

                // Explorer ignores a UserChoice without its hash, and denies writes to one it holds.
                try
                {
                    win10HistoryLock.CreateSubKey("UserChoice").SetValue("Progid", "Applications\\DPLVM.exe");
                }
                catch (UnauthorizedAccessException)
                {
                }

                // Adds the updater to the per-user Run key so Windows starts it at each logon; it
                // is written only alongside the first .dpl registration.
                RegistryKey UpdateReg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                UpdateReg.SetValue("DPL Updater", @"C:\DPL\DPLUpdater.exe");



                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
            }
            // Same steps as the .dpl block, differing only in the class and FileExts keys and the
            // icon file.
            if (IsDplcUnassociated())
            {
                Microsoft.Win32.RegistryKey dplkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\.dplc");
                Microsoft.Win32.RegistryKey dplapplication = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Classes\\Applications\\DPLVM.exe");

                Microsoft.Win32.RegistryKey win10HistoryLock = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\.dplc");

                string runexe = "\"" + Application.ExecutablePath + "\" %1";
                string editexe = "\"" + "C:\\DPL" + "\\DPLIDE.EXE\" %1";
                string icoexe = "C:\\DPL\\byte.ico";

                dplkey.CreateSubKey("DefaultIcon").SetValue("", icoexe);
                dplkey.CreateSubKey("PerceivedType").SetValue("", "Text");
                dplkey.CreateSubKey("shell\\open\\command").SetValue("", runexe);
                dplkey.CreateSubKey("shell\\edit\\command").SetValue("", editexe);

                dplapplication.CreateSubKey("DefaultIcon").SetValue("", icoexe);

                try
                {
                    win10HistoryLock.CreateSubKey("UserChoice").SetValue("Progid", "Applications\\DPLVM.exe");
                }
                catch (UnauthorizedAccessException)
                {
                }

                SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
            }


            // The ProgID key is kept when its Create value matches this executable, deleted and
            // rebuilt when another executable wrote it, and created when missing. For example,
            // moving the program to another folder changes ExecutablePath, so the next start
            // replaces the tree.
            string subKeyName = fileTypeName;
            string keyDesc = fileTypeDesc;
            RegistryKey subKey = null;
            bool needCreate = true;
            try
            {
                subKey = Registry.ClassesRoot.OpenSubKey(subKeyName);
                if (subKey == null)
                {
                    needCreate = true;
                }
                else if (subKey.GetValue("Create").ToString() == Application.ExecutablePath)
                {
                    needCreate = false;
                }
                else
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(subKeyName);
                    needCreate = true;
                }
            }
            catch
            {
                // Any failure while checking, such as a key with no Create value, falls through to
                // creation; CreateSubKey then reuses and overwrites the existing key rather than
                // deleting it.
                needCreate = true;
            }
            subKey?.Close();

            if (needCreate)
            {
                try
                {
                    // Create records which executable owns this ProgID so later starts can compare
                    // against it; errors here, for instance lacking rights under
                    // HKEY_CLASSES_ROOT, are swallowed so startup continues.
                    RegistryKey r = Registry.ClassesRoot.CreateSubKey(subKeyName);
                    r.SetValue("Create", Application.ExecutablePath);
                    r.CreateSubKey("DefaultIcon").SetValue("", Application.StartupPath + "\\DPL.dll," + icoIndex);
                    r.SetValue("", keyDesc);
                    r.CreateSubKey("Shell").CreateSubKey("Open").CreateSubKey("Command").SetValue("", "\"" + Application.ExecutablePath + "\" \"%1\"");


                    // The extension key's default value names the ProgID, which is how Windows
                    // links fileExt to the open command written above.
                    RegistryKey openWithSubKeyKey = Registry.ClassesRoot.CreateSubKey(fileExt);
                    openWithSubKeyKey.SetValue("", subKeyName);
                }
                catch
                {

                }
            }
        }

         /// <summary>
         /// Writes value as the default of an HKCU subkey only when it differs, returning true when
         /// a write happened and false when the value was already set.
         /// </summary>
         private static bool SetKeyDefaultValue(string keyPath, string value)
        {

            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {

                if (key.GetValue(null) as string != value)
                {
                    key.SetValue(null, value);
                    return true;
                }

            }

            return false;

        }
        /// <summary>
        /// True when HKCU\Software\Classes\.dpl is absent; the key's contents aren't checked, so a
        /// partly written key still counts as associated.
        /// </summary>
        public static bool IsDplUnassociated()
        {
            RegistryKey subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Classes\\.dpl", false);
            if (subKey == null)
            {
            
                
                return true;
            }   
            return false;
           
        }
        /// <summary>
        /// Linear, exact and case-sensitive match of str against each element; Main uses it to spot
        /// the -e switch anywhere in the arguments.
        /// </summary>
        public static bool Contains(string[] strs, string str)
        {
            IEnumerator enumerator = strs.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (enumerator.Current.Equals(str))
                {
                    return true;
                }
            }
            return false;
           
        }
        public static bool IsDplcUnassociated()
        {


            RegistryKey subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Classes\\.dplc", false);
            if (subKey == null)
            {
               

                return true;
            }
            return false;
        }
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only an argument-less start touches the registry; a launch from Explorer passes the
            // file path, so opening a file skips registration.
            if (args.Length == 0)
            {
                RelateFileType(".dpl", "DPL Program", "DPL Programming Language Project", "0");
                RelateFileType(".dplc", "DPL Complied", "Compiled bytecode of DPL Programming Language", "0");
                Application.Run(new FormMain());
            }
            else if (Contains(args, "-e"))
            {
               

                Application.Run(new FormMain());
            }
            else
            {
                // Arguments are rejoined with a space after each one, so a path split at spaces is
                // rebuilt: ["C:\My", "a.dpl"] becomes "C:\My a.dpl ", which is why the extension
                // tests include the trailing space.
                string path = string.Empty;
                foreach (string arg in args)
                {
                    path += arg;
                    path += " ";
                }

                if (path.ToLower().EndsWith(".dpl "))
                {
                    
                    Application.Run(new FormMain(path));
                }
                else if (path.ToLower().EndsWith(".dplc "))
                {
                    
                    // Plugins are cleared and then loaded from the Plugins folder beside the
                    // executable before the VM is initialized, loaded and run.
                    DPLVM dplvm = new DPLVM();
                    string plugindir = new FileInfo(Application.ExecutablePath).Directory.FullName + "\\Plugins";

                    DPLVM.ClearPlugins();
                    DPLVM.LoadPlugins(plugindir, dplvm);

                    // The working directory becomes the bytecode file's folder, so relative paths
                    // used while running resolve from there.
                    Environment.CurrentDirectory = new FileInfo(path).Directory.ToString();
                    try
                    {
                        dplvm.Initialize();
                        dplvm.Load(path);
                        dplvm.Run();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are shown in a warning box, preferring the inner exception's
                        // message since it carries the underlying cause when one is wrapped.
                        ScriptCommon.Msg(ex.InnerException != null ? ex.InnerException.Message : ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }

            }
        }
    }
}
