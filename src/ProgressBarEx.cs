/*
 * Draws a horizontal progress bar itself instead of leaving it to the system. The bar is a
 * vertical gradient from BackColor to ForeColor, with optional warning and overload bands laid
 * over it in their own gradients. Painting goes into an offscreen bitmap that
 * InitOffscreenPainting rebuilds whenever the size or colours change. OnPaintBackground redraws
 * the empty trough, OnPaint draws the bands over it, and only then is the bitmap copied to the
 * screen. _lastValue lets both methods skip redrawing when Value has not changed since the last
 * paint. A rebuild resets it, which forces a full redraw.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace KAT500_Remote
{
    public class ProgressBarEx : ProgressBar
    {
        private Image offscreenImage;
        private Graphics offscreen;
        private Rectangle rectBg;
        private Rectangle rect;
        private Rectangle rectWarn;
        private Rectangle rectOver;
        private LinearGradientBrush brush;
        private LinearGradientBrush brushWarn;
        private LinearGradientBrush brushOver;

        private bool fillOnOverload = false;
        private int minOverload = 0;
        private Color[] colorOverload = { Color.Red, Color.DarkRed };

        private int minWarning = 0;
        private Color[] colorWarning = { Color.Yellow, Color.DarkGoldenrod };

        private bool colorsChanged = false;

        public ProgressBarEx()
        {
            // Without UserPaint the control draws itself natively and OnPaint would not be used
            // for the bar.
            this.SetStyle(ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// When true, the overload band is drawn from the left edge to the current value. When
        /// false, it begins at the overload threshold.
        /// </summary>
        public void SetOverloadMode(bool fillBar)
        {
            this.fillOnOverload = fillBar;
        }

        /// <summary>
        /// A minValue of 0 or less turns the overload band off, because OnPaint checks for
        /// minOverload &gt; 0. Setting colorsChanged makes the next paint rebuild the brushes.
        /// </summary>
        public void SetOverload(Color top, Color bottom, int minValue)
        {
            this.colorOverload = new Color[] { top, bottom };
            this.colorsChanged = true;
            this.minOverload = minValue;
        }

        /// <summary>
        /// As with SetOverload, a minValue of 0 or less turns the warning band off.
        /// </summary>
        public void SetWarning(Color top, Color bottom, int minValue)
        {
            this.colorWarning = new Color[] { top, bottom };
            this.colorsChanged = true;
            this.minWarning = minValue;
        }

        /// <summary>
        /// The main gradient brush is built from BackColor and ForeColor, so changing either must
        /// trigger a rebuild.
        /// </summary>
        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;
                this.colorsChanged = true;
            }
        }

        public override Color ForeColor
        {
            get
            {
                return base.ForeColor;
            }
            set
            {
                base.ForeColor = value;
                this.colorsChanged = true;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            int totalWidth = this.Width;
            int totalHeight = this.Height;

            // Below these sizes the previous bitmap and rectangles are kept. OnPaint still checks
            // only the width.
            if (totalWidth > 8 && totalHeight > 4)
            {
                // Build the rectangles
                InitOffscreenPainting();
            }
        }

        /// <summary>
        /// int.MinValue never equals a real Value, so the first paint after a rebuild always draws.
        /// </summary>
        private int _lastValue = int.MinValue;

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            int totalWidth = this.Width;
            int totalHeight = this.Height;

            if (totalWidth > 8 && totalHeight > 4)
            {
                if (this.offscreen == null || colorsChanged)
                {
                    InitOffscreenPainting();
                }

                // This relies on WinForms calling OnPaintBackground before OnPaint. OnPaint
                // updates _lastValue, so if the order were reversed the trough would not be
                // cleared for the new value.
                if (this._lastValue != this.Value)
                {
                    if (ProgressBarRenderer.IsSupported)
                    {
                        ProgressBarRenderer.DrawHorizontalBar(offscreen, rectBg);
                    }
                    else
                    {
                        // Fallback when visual styles are unavailable: a one-pixel dark frame
                        // around a light interior.
                        offscreen.FillRectangle(SystemBrushes.ControlDarkDark, 0, 0, totalWidth, totalHeight);
                        offscreen.FillRectangle(SystemBrushes.ControlLight, 1, 1, (totalWidth - 2) > 0 ? (totalWidth - 2) : 1, (totalHeight - 2) > 0 ? (totalHeight - 2) : 1);
                    }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int totalWidth = this.Width;
            
            if (totalWidth > 8)
            {
                if (this.offscreen == null || colorsChanged)
                {
                    InitOffscreenPainting();
                }

                this.rectWarn.Width = 0;
                this.rectOver.Width = 0;

                // Main fill width, with 4 px kept for the border. For Width 200, Maximum 100 and
                // Value 50: 200 × 0.5 = 100, minus 4 = 96. For Value 1: 2 − 4 is negative, so the
                // width becomes 0.
                this.rect.Width = (((int)(totalWidth * ((double)this.Value / (double)this.Maximum))) - 4) > 0 ? (((int)(totalWidth * ((double)this.Value / (double)this.Maximum))) - 4) : 0;

                int reductionFactorWarn = 0;
                int reductionFactorOver = 0;

                // When Value has not changed, nothing is redrawn and the existing bitmap is copied
                // again as it is.
                if (this._lastValue != this.Value)
                {
                    this._lastValue = this.Value;

                    // A disabled control, or a value outside the range, leaves only the trough
                    // that was just drawn.
                    if (Enabled && rect.Width > 0 && this.Value >= this.Minimum && this.Value <= this.Maximum)
                    {
                        if (this.minWarning > 0 && this.Value > this.minWarning)
                        {
                            reductionFactorWarn = (int)((double)totalWidth * (double)this.minWarning / this.Maximum);
                            // Width of the warning band, measured from the threshold. For Width
                            // 200, Maximum 100, minWarning 60 and Value 80: the offset is 120, and
                            // (200 − 120 + 2) × (20 / 40) = 41, minus 4 = 37. The band is drawn at
                            // x 123 with width 38. A result of 0 or less is raised to 1.
                            rectWarn.Width = (((int)(((totalWidth - reductionFactorWarn) + 2) * (((double)(this.Value - this.minWarning) / (double)(this.Maximum - this.minWarning))))) - 4) > 0 ? (((int)(((totalWidth - reductionFactorWarn) + 2) * (((double)(this.Value - this.minWarning) / (double)(this.Maximum - this.minWarning))))) - 4) : 1;
                        }

                        if (this.minOverload > 0 && this.Value > this.minOverload)
                        {
                            reductionFactorOver = (int)((double)totalWidth * (double)this.minOverload / this.Maximum);
                            // Past overload, the warning band, when it is on, spans exactly from
                            // the warning offset to the overload offset.
                            rectWarn.Width = this.minWarning > 0 ? reductionFactorOver - reductionFactorWarn : 0;

                            if (fillOnOverload)
                            {
                                rectOver.Width = (int)(totalWidth * ((double)this.Value / (double)this.Maximum));
                            }
                            else
                            {
                                // For Width 200, Maximum 100, minOverload 90 and Value 95: the
                                // offset is 180, and (200 − 180 + 2) × (5 / 10) = 11, minus 4 = 7.
                                // In fill mode the band would instead be 200 × 0.95 = 190 wide,
                                // drawn from x 2.
                                rectOver.Width = (((int)(((totalWidth - reductionFactorOver) + 2) * (((double)(this.Value - this.minOverload) / (double)(this.Maximum - this.minOverload))))) - 4) > 0 ? (((int)(((totalWidth - reductionFactorOver) + 2) * (((double)(this.Value - this.minOverload) / (double)(this.Maximum - this.minOverload))))) - 4) : 1;
                            }
                        }

                        // Every band is inset 2 px from the top and bottom, and the main fill
                        // starts 2 px from the left. This leaves the trough's border visible.
                        offscreen.FillRectangle(brush, 2, 2, rect.Width, rect.Height - 4);

                        if (rectWarn.Width > 0)
                        {
                            // The band starts 1 px past its threshold offset plus the 2 px border,
                            // and is 1 px wider than computed.
                            offscreen.FillRectangle(brushWarn, reductionFactorWarn + 2 + 1, 2, rectWarn.Width + 1, rectWarn.Height - 4);
                        }

                        if (rectOver.Width > 0)
                        {
                            if (this.fillOnOverload)
                            {
                                offscreen.FillRectangle(brushOver, 2, 2, rectOver.Width, rectOver.Height - 4);
                            }
                            else
                            {
                                offscreen.FillRectangle(brushOver, reductionFactorOver + 2 + 1, 2, rectOver.Width + 1, rectOver.Height - 4);
                            }
                        }
                    }
                }

                // The bitmap is copied even when nothing new was drawn, so every paint shows the
                // last rendered state.
                e.Graphics.DrawImage(this.offscreenImage, 0, 0);
            }
        }

        private void InitOffscreenPainting()
        {
            int totalWidth = this.Width;
            int totalHeight = this.Height;

            // Rebuilt on every resize and colour change, so bitmap and brushes always match the
            // current size and colours. The old ones are disposed first.
            if (this.offscreen != null)
            {
                // offscreen, offscreenImage and the three brushes are always created together
                // below, so a non-null offscreen means the other four also exist.
                this.offscreen.Dispose();
                this.offscreenImage.Dispose();
                this.brush.Dispose();
                this.brushWarn.Dispose();
                this.brushOver.Dispose();
            }

            this.offscreenImage = new Bitmap(totalWidth, totalHeight);
            this.offscreen = Graphics.FromImage(this.offscreenImage);

            this.rectBg = new Rectangle(0, 0, totalWidth, totalHeight);
            this.rect = new Rectangle(0, 0, totalWidth, totalHeight);
            this.rectWarn = new Rectangle(0, 0, totalWidth, totalHeight);
            this.rectOver = new Rectangle(0, 0, totalWidth, totalHeight);

            // All three brushes span the full control height. Their gradients therefore line up
            // vertically no matter where each band starts.
            this.brush = new LinearGradientBrush(this.rect, this.BackColor, this.ForeColor, LinearGradientMode.Vertical);
            this.brushWarn = new LinearGradientBrush(rectWarn, colorWarning[0], colorWarning[1], LinearGradientMode.Vertical);
            this.brushOver = new LinearGradientBrush(rectOver, colorOverload[0], colorOverload[1], LinearGradientMode.Vertical);

            this.colorsChanged = false;
            // Forces the next OnPaintBackground and OnPaint to redraw into the new bitmap, even if
            // Value is unchanged.
            this._lastValue = int.MinValue;
        }
    }
}
