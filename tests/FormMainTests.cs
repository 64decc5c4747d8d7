/*
 * Drives FormMain through its named controls. It opens a source file, clicks Run, and checks the
 * printed output and that the compiled file was written beside the source. Then it swaps in faulty
 * source and checks that the error message replaces the output.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DPL;
using Xunit;

namespace Tests
{
    public class FormMainTests
    {
        [Fact]
        public void RunShowsOutputOrError()
        {
            string path = Path.Combine(Path.GetTempPath(), "form.dpl");
            string dplc = Path.ChangeExtension(path, ".dplc");
            File.WriteAllText(path, "print(\"hello\", 1 + 1)\nprint(\"bye\")");
            // Deleting the compiled file first shows that the click itself writes it.
            File.Delete(dplc);
            // The trailing space checks that the constructor trims the path.
            using (FormMain form = new FormMain(path + " "))
            {
                form.Show();
                Control output = form.Controls.Find("output", false)[0];
                Button run = (Button)form.Controls.Find("run", false)[0];
                run.PerformClick();
                Assert.Equal("hello 2" + Environment.NewLine + "bye" + Environment.NewLine, output.Text);
                Assert.True(File.Exists(dplc));
                form.Controls.Find("source", false)[0].Text = "print(nope)";
                run.PerformClick();
                Assert.Equal("unknown variable nope", output.Text);
            }
        }
    }
}
