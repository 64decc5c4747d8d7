/*
 * Exercises DPLCompiler and DPLVM end to end. Each test compiles source text to a temporary file,
 * loads plugins from a folder and runs the program, then compares the printed lines or checks the
 * exception message.
 */
using System;
using System.IO;
using Slyde;
using Xunit;

namespace Tests
{
    public class EngineTests
    {
        internal static string[] Printed(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Empty entries are dropped, so the result holds only the printed lines.
            return printed.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] Run(string source, string pluginDir = "")
        {
            string path = Path.Combine(Path.GetTempPath(), "engine.dplc");
            DPLCompiler.Compile(source, path);
            DPLVM vm = new DPLVM();
            DPLVM.ClearPlugins();
            // The default "" is not an existing folder, so no DLLs are added, and ClearPlugins has
            // already emptied the list.
            DPLVM.LoadPlugins(pluginDir, vm);
            vm.Initialize();
            // The trailing space checks that Load trims its path.
            vm.Load(path + " ");
            return Printed(vm.Run);
        }

        [Fact]
        public void PluginFunctionsAreCalled()
        {
            string dir = Path.Combine(Path.GetTempPath(), "plugins");
            Directory.CreateDirectory(dir);
            // Copying this test assembly into the folder makes TestPlugin.Twice callable by name.
            File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(dir, "Tests.dll"), true);
            Assert.Equal(new[] { "42" }, Run("print(Twice(21))", dir));
        }

        [Fact]
        public void OperatorsFollowPrecedenceAndTypes()
        {
            // Traced: -2 * 3 % 4 is -6 % 4 = -2, 10 - 4 - 5.5 = 0.5, "a" + 1 concatenates to a1,
            // and 1 == "1" is 0 because the types differ.
            Assert.Equal(new[] { "7 9 -2 3.5 0.5 a1 0 1 1 0 1" }, Run("print(1 + 2 * 3, (1 + 2) * 3, -2 * 3 % 4, 7 / 2, 10 - 4 - 5.5, \"a\" + 1, 1 == \"1\", \"x\" != \"y\", 1 + 1 == 2, 2 <= 1, \"b\" > \"a\")"));
            Assert.Equal(new[] { "no" }, Run("if \"\"\n  print(\"yes\")\nelse\n  print(\"no\")\nend # empty text is false"));
        }

        [Fact]
        public void CompileErrorsNameTheLine()
        {
            foreach (string line in new[] { "y = $", "print(1", "else", "end", "x = 1 2", "while 1\n  print(1)" })
            {
                Assert.StartsWith("line 2: ", Assert.Throws<Exception>(() => Run("x = 1\n" + line)).Message);
            }
        }

        [Fact]
        public void UnknownFunctionFailsTheRun()
        {
            Assert.Equal("unknown function nothing", Assert.Throws<Exception>(() => Run("nothing(1)")).Message);
        }
    }
}
