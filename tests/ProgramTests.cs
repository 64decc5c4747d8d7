/*
 * Checks that Program.RelateFileType writes the file association for the running executable and
 * clears stale data, and that Program.Main runs a compiled program given its path.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DPL;
using Microsoft.Win32;
using Slyde;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ProgramTests
    {
        [Fact]
        public void RelateFileTypeWritesKeysForThisExecutable()
        {
            // Starts without a per-user .dpl key; the false argument tolerates the key being
            // absent.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\.dpl", false);
            // Seeds an outdated Create value and a Stale subkey, which the call must replace and
            // remove.
            RegistryKey old = Registry.ClassesRoot.CreateSubKey("DPL Program");
            old.SetValue("Create", "other.exe");
            old.CreateSubKey("Stale");
            Program.RelateFileType(".dpl", "DPL Program", "DPL Programming Language Project", "0");
            string command = "\"" + Application.ExecutablePath + "\" %1";
            Assert.Equal(command, Registry.CurrentUser.OpenSubKey("Software\\Classes\\.dpl\\shell\\open\\command").GetValue(""));
            Assert.Equal(Application.ExecutablePath, Registry.ClassesRoot.OpenSubKey("DPL Program").GetValue("Create"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("DPL Program\\Stale"));
        }

        [Fact]
        public void MainRunsACompiledProgram()
        {
            string path = Path.Combine(Path.GetTempPath(), "main.dplc");
            // Expected trace: n = 0 prints even 0, n = 1 prints odd 1, and n = 2 prints even 3
            // because 2 * 1.5 is 3.
            DPLCompiler.Compile("n = 0\nwhile n < 3\n  if n % 2 == 0\n    print(\"even\", n * 1.5)\n  else\n    print(\"odd \" + n)\n  end\n  n = n + 1\nend", path);
            Assert.Equal(new[] { "even 0", "odd 1", "even 3" }, EngineTests.Printed(() => Program.Main(new[] { path })));
        }
    }
}
