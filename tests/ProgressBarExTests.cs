/*
 * Checks ProgressBarEx painting by sampling single pixels of a rendered bar: the warning colour,
 * the fill-on-overload mode and the edge of the normal fill. Through reflection it also checks
 * that resizing disposes the private offscreen image.
 */
using System;
using System.Drawing;
using System.Reflection;
using Xunit;

namespace KAT500_Remote.Tests
{
    /// <summary>
    /// Draws 200x24 bars with DrawToBitmap and reads the pixel at mid-height.
    /// </summary>
    public class ProgressBarExTests
    {
        private static ProgressBarEx NewBar()
        {
            ProgressBarEx bar = new ProgressBarEx();
            bar.Size = new Size(200, 24);
            return bar;
        }

        private static int ArgbAt(ProgressBarEx bar, int x)
        {
            using (Bitmap bitmap = new Bitmap(bar.Width, bar.Height))
            {
                bar.DrawToBitmap(bitmap, new Rectangle(0, 0, bar.Width, bar.Height));
                // Samples row 12 of the 24-pixel-high bars made by NewBar.
                return bitmap.GetPixel(x, bar.Height / 2).ToArgb();
            }
        }

        [Fact]
        public void WarningBandHasTheColourGivenAfterSizing()
        {
            using (ProgressBarEx bar = NewBar())
            {
                bar.SetWarning(Color.Blue, Color.Blue, 70);
                bar.Value = 85;
                // x = 150 is three quarters of the way across 200 pixels. On a bar spanning 0 to
                // 100 that is above the threshold 70 and below the value 85, so it lies in the
                // warning band.
                Assert.Equal(Color.Blue.ToArgb(), ArgbAt(bar, 150));
            }
        }

        [Fact]
        public void FillOnOverloadPaintsTheBarInTheOverloadColour()
        {
            using (ProgressBarEx bar = NewBar())
            {
                bar.SetOverloadMode(true);
                bar.SetOverload(Color.Magenta, Color.Magenta, 90);
                bar.Value = 95;
                // x = 50 sits a quarter of the way along, well below the overload threshold 90.
                // Magenta there shows that overload mode paints the whole bar, not just the part
                // past 90.
                Assert.Equal(Color.Magenta.ToArgb(), ArgbAt(bar, 50));
            }
        }

        [Fact]
        public void ResizeDisposesTheOldBitmap()
        {
            using (ProgressBarEx bar = NewBar())
            {
                FieldInfo field = typeof(ProgressBarEx).GetField("offscreenImage", BindingFlags.NonPublic | BindingFlags.Instance);
                Image old = (Image)field.GetValue(bar);
                bar.Size = new Size(100, 24);
                // A disposed GDI+ Image throws ArgumentException when its Width is read, so this
                // shows the earlier bitmap was disposed on resize.
                Assert.Throws<ArgumentException>(() => old.Width);
            }
        }

        [Fact]
        public void NormalFillStopsAtTheValue()
        {
            using (ProgressBarEx bar = NewBar())
            {
                bar.BackColor = Color.Green;
                bar.ForeColor = Color.Green;
                bar.Value = 50;
                Assert.Equal(Color.Green.ToArgb(), ArgbAt(bar, 50));
                // With both colours green, x = 50 is inside the filled half and x = 150 is past
                // the value. The pixel at 150 must not be green, even though BackColor is.
                Assert.NotEqual(Color.Green.ToArgb(), ArgbAt(bar, 150));
            }
        }
    }
}
