/*
 * Supplies small dark-themed building blocks: a flat button whose primary variant is filled with
 * the accent colour, a flat check box, a progress bar painted as an accent fill over a
 * border-coloured track, and an accent-coloured logo area. Colours and sizes come from Theme, so
 * sizes follow Theme.Scale as it is when each control is created.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldeFen
{
    /// <summary>Flacher Knopf im dunklen Design; der primäre ist mit der Akzentfarbe gefüllt.</summary>
    class LorvitorButton : Button
    {
        public LorvitorButton(string text, bool primary)
        {
            Text = text;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = primary ? Theme.AccentH : Theme.Border;
            BackColor = primary ? Theme.AccentH : Theme.Card;
            ForeColor = primary ? Color.White : Theme.Text;
            // At Scale 1.5 this gives 195 by 57 pixels.
            Size = new Size(Theme.S(130), Theme.S(38));
            Cursor = Cursors.Hand;
        }
    }

    /// <summary>Kontrollkästchen im dunklen Design.</summary>
    class LorvitorCheck : CheckBox
    {
        public LorvitorCheck(string text, bool isChecked)
        {
            Text = text;
            Checked = isChecked;
            FlatStyle = FlatStyle.Flat;
            ForeColor = Theme.Text;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }
    }

    /// <summary>Fortschrittsbalken, Value von 0 bis 1.</summary>
    class LorvitorProgress : Control
    {
        double value;
        public double Value
        {
            get { return value; }
            // The setter accepts any value and always repaints; clamping to the range 0 to 1
            // happens only in OnPaint.
            set { this.value = value; Invalidate(); }
        }

        public LorvitorProgress()
        {
            DoubleBuffered = true;
            BackColor = Theme.Border;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Out-of-range values are clamped before scaling: 0.25 on a 200-pixel bar fills 50
            // pixels, 1.5 fills the whole width and -0.2 fills nothing.
            int w = (int)(Width * Math.Max(0, Math.Min(1, value)));
            using (var b = new SolidBrush(Theme.AccentH)) e.Graphics.FillRectangle(b, 0, 0, w, Height);
        }
    }

    /// <summary>Platzhalter für das Logo in der Seitenleiste.</summary>
    class LogoBox : Control
    {
        public LogoBox()
        {
            BackColor = Theme.AccentH;
        }
    }
}
