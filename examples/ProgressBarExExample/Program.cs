using System;
using System.Drawing;
using System.Windows.Forms;
using KAT500_Remote;

namespace ProgressBarExExample
{
    /// <summary>
    /// One row for each value on the command line: a bar in normal mode on the left, one with
    /// SetOverloadMode(true) on the right; warning from 70, overload from 90.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Form form = new Form();
            form.Text = "ProgressBarEx";
            form.ClientSize = new Size(600, 10 + 34 * args.Length);

            for (int i = 0; i < args.Length; i++)
            {
                form.Controls.Add(NewBar(new Point(10, 10 + 34 * i), int.Parse(args[i]), false));
                form.Controls.Add(NewBar(new Point(310, 10 + 34 * i), int.Parse(args[i]), true));
            }

            Application.Run(form);
        }

        private static ProgressBarEx NewBar(Point location, int value, bool fillOnOverload)
        {
            ProgressBarEx bar = new ProgressBarEx();
            bar.Location = location;
            bar.Size = new Size(280, 24);
            bar.SetWarning(Color.Orange, Color.DarkOrange, 70);
            bar.SetOverload(Color.Red, Color.DarkRed, 90);
            bar.SetOverloadMode(fillOnOverload);
            bar.Value = value;
            return bar;
        }
    }
}
