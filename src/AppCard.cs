/*
 * Draws one app row as a custom-painted control and raises CheckedChanged whenever its check state
 * actually changes. The owner pushes selectability, check state and status text in through
 * SetState. A click flips the state only while the card is selectable. OnPaint reads those fields
 * to draw the frame, check box, title, description and a right-aligned status.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldeFen
{
    /// <summary>Karte einer App auf der Auswahlseite: Häkchen, Titel, Beschreibung und Status.</summary>
    class AppCard : Control
    {
        public string Title = "", Description = "";
        public event EventHandler CheckedChanged;
        public bool Selectable { get; private set; }
        string status = "";
        Color statusColor = Theme.Dim;
        bool isChecked;

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Returning early on an unchanged value keeps CheckedChanged from firing on
                // repeated assignments, for example when SetState passes the current state again.
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        public AppCard()
        {
            DoubleBuffered = true;
            BackColor = Theme.Card;
        }

        public void SetState(bool selectable, bool isChecked, string status, Color statusColor)
        {
            Selectable = selectable;
            this.status = status; this.statusColor = statusColor;
            Cursor = selectable ? Cursors.Hand : Cursors.Default;
            // This explicit repaint is needed because the Checked assignment below repaints only
            // when the value changes. Checked is set last so that CheckedChanged handlers already
            // see the new Selectable and status.
            Invalidate();
            Checked = isChecked;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Selectable) Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (var border = new Pen(isChecked ? Theme.AccentH : Theme.Border))
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

            // Häkchen-Kästchen
            var box = new Rectangle(Theme.S(16), (Height - Theme.S(20)) / 2, Theme.S(20), Theme.S(20));
            using (var pen = new Pen(Selectable ? Theme.Muted : Theme.Border)) g.DrawRectangle(pen, box);
            // The fill is inset by 3 pixels: at Scale 1 the 20-pixel box gets a 15 by 15 square
            // starting 3 pixels in from its corner.
            if (isChecked)
                using (var fill = new SolidBrush(Theme.AccentH)) g.FillRectangle(fill, box.X + 3, box.Y + 3, box.Width - 5, box.Height - 5);

            // At Scale 1 and a width of 600, x is 50, the status column is 175 wide, and title and
            // description get 600 - 50 - 175 - 24 = 351 pixels.
            int x = Theme.S(50), statusW = Theme.S(175), textW = Width - x - statusW - Theme.S(24);
            using (var f = new Font("Segoe UI", 11f, FontStyle.Bold))
                TextRenderer.DrawText(g, Title, f, new Rectangle(x, Theme.S(10), textW, Theme.S(24)), Theme.Text, TextFormatFlags.Left | TextFormatFlags.NoPrefix);
            using (var f = new Font("Segoe UI", 9f))
            {
                TextRenderer.DrawText(g, Description, f, new Rectangle(x, Theme.S(34), textW, Theme.S(36)), Theme.Muted, TextFormatFlags.Left | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                // The status sits in a full-height column ending 12 scaled pixels before the right
                // edge, right-aligned, vertically centred and wrapped when too long. NoPrefix on
                // all three texts shows an ampersand literally instead of as a mnemonic underline.
                TextRenderer.DrawText(g, status, f, new Rectangle(Width - statusW - Theme.S(12), 0, statusW, Height), statusColor,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            }
        }
    }
}
