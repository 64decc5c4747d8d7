/*
 * Provides a window with a source editor, a Run button and an output pane. Run compiles the editor
 * text to a .dplc file and builds a fresh DPLVM with plugins from the Plugins folder beside the
 * executable. It then shows whatever print wrote, or the error message, in the output pane.
 * Console output is redirected only while a run is in progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Slyde;

namespace DPL
{
    public class FormMain : Form
    {
        private TextBox source = new TextBox { Name = "source", Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10) };
        private Button run = new Button { Name = "run", Text = "Run", Dock = DockStyle.Bottom };
        private TextBox output = new TextBox { Name = "output", Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Bottom, Height = 150, ReadOnly = true };
        /// <summary>
        /// Used when no file was opened; opening one places the compiled output beside the source.
        /// </summary>
        private string dplc = Path.Combine(Path.GetTempPath(), "DPL.dplc");

        public FormMain()
        {
            Text = "DPL";
            Size = new Size(640, 480);
            Controls.AddRange(new Control[] { source, run, output });
            run.Click += Run;
        }

        public FormMain(string path) : this()
        {
            path = path.Trim();
            source.Text = File.ReadAllText(path);
            Text = "DPL - " + Path.GetFileName(path);
            dplc = Path.ChangeExtension(path, ".dplc");
        }

        private void Run(object sender, EventArgs e)
        {
            // print writes through Console.Out, so capturing it here lets the output pane show
            // what the program printed.
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                DPLCompiler.Compile(source.Text, dplc);
                DPLVM vm = new DPLVM();
                DPLVM.ClearPlugins();
                DPLVM.LoadPlugins(new FileInfo(Application.ExecutablePath).Directory.FullName + "\\Plugins", vm);
                vm.Initialize();
                vm.Load(dplc);
                vm.Run();
                output.Text = printed.ToString();
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by plugins, so the inner message is shown
                // when there is one.
                output.Text = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }
            finally
            {
                // Restored even on failure so that later console writes are not swallowed.
                Console.SetOut(console);
            }
        }
    }
}
