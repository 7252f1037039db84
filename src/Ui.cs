/*
 * Provides the Windows Forms building blocks of the interface: a password box that refuses text
 * requests from outside its own Secret property, shared colours and fonts with factories for
 * primary and secondary buttons, a bordered card panel that stacks its children top to bottom, and
 * a dark header bar with a title and subtitle. Controls take their look from Theme's static
 * fields, so changing a colour or font there changes every control built from it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace Nashlyakvachat
{
    /// <summary>
    /// The password box that is never allowed to hand its contents out by accident —
    /// to a screen reader, to another program, or to a copy/paste.
    /// </summary>
    internal sealed class SecretBox : TextBox
    {
        private const int WM_GETTEXT = 0x000D;
        private const int WM_GETTEXTLENGTH = 0x000E;
        /// <summary>
        /// True only while the Secret getter is reading Text, which lets that one read through the
        /// WndProc filter.
        /// </summary>
        private bool _own;

        public SecretBox()
        {
            UseSystemPasswordChar = true;
            AccessibleName = "Парола";
        }

        public string Secret
        {
            // The flag is reset in finally, so an exception while reading cannot leave the filter
            // switched off.
            get { try { _own = true; return Text; } finally { _own = false; } }
            set { Text = value ?? ""; }
        }

        protected override void WndProc(ref Message m)
        {
            // Outside the getter, a text-length request returns 0 and a text request gets nothing
            // back.
            if (!_own && (m.Msg == WM_GETTEXT || m.Msg == WM_GETTEXTLENGTH))
            {
                // When the caller passed a buffer and a nonzero size, a 16-bit zero is written at
                // its start, so the caller reads an empty string.
                if (m.Msg == WM_GETTEXT && m.WParam != IntPtr.Zero && m.LParam != IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.WriteInt16(m.LParam, 0);
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Shared colours and fonts. Every control built from these fields uses the same static
    /// instances.
    /// </summary>
    internal static class Theme
    {
        public static readonly Color Back = Color.FromArgb(246, 245, 240);
        public static readonly Color Card = Color.White;
        public static readonly Color Border = Color.FromArgb(216, 213, 204);
        public static readonly Color Head = Color.FromArgb(19, 42, 49);
        public static readonly Color HeadSub = Color.FromArgb(201, 214, 211);
        public static readonly Color Accent = Color.FromArgb(12, 138, 99);
        public static readonly Color AccentHover = Color.FromArgb(10, 112, 82);
        public static readonly Color Text = Color.FromArgb(19, 42, 49);
        public static readonly Color Muted = Color.FromArgb(58, 85, 96);
        public static readonly Color Ok = Color.FromArgb(21, 128, 61);
        public static readonly Color Bad = Color.FromArgb(185, 28, 28);
        public static readonly Color Warn = Color.FromArgb(180, 110, 20);

        public static readonly Font Base = new Font("Segoe UI", 10f);
        public static readonly Font Label = new Font("Segoe UI Semibold", 10f);
        public static readonly Font Hint = new Font("Segoe UI", 9f);
        public static readonly Font Section = new Font("Segoe UI Semibold", 12f);
        public static readonly Font Title = new Font("Segoe UI Semibold", 16f);
        public static readonly Font Sub = new Font("Segoe UI", 9.5f);
        public static readonly Font Mono = new Font("Consolas", 10f);

        public static Button Primary(string text)
        {
            var b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
                Font = Label, AutoSize = true, MinimumSize = new Size(140, 38), Padding = new Padding(14, 2, 14, 2),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = AccentHover;
            // Disabled buttons turn grey and get the accent colour back when enabled again.
            b.EnabledChanged += delegate { b.BackColor = b.Enabled ? Accent : Color.FromArgb(156, 163, 175); };
            return b;
        }

        public static Button Secondary(string text)
        {
            var b = new Button
            {
                Text = text, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Text,
                Font = Base, AutoSize = true, MinimumSize = new Size(120, 38), Padding = new Padding(12, 2, 12, 2),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderColor = Border;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(249, 250, 251);
            return b;
        }
    }

    /// <summary>
    /// A self-sizing card that stacks its children top to bottom, with an optional section title as
    /// the first child.
    /// </summary>
    internal sealed class CardPanel : FlowLayoutPanel
    {
        public CardPanel(string title)
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Theme.Card;
            Padding = new Padding(18, 12, 18, 14);
            Margin = new Padding(0, 0, 0, 12);
            if (!string.IsNullOrEmpty(title))
                Controls.Add(new Label { Text = title, Font = Theme.Section, ForeColor = Theme.Accent, AutoSize = true, Margin = new Padding(0, 0, 0, 6) });
            // ResizeRedraw makes the border repaint at the new size after a resize.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is drawn one pixel inside the bounds, and a 4-pixel accent strip covers
            // the left edge.
            using (var pen = new Pen(Theme.Border)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            using (var b = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(b, 0, 0, 4, Height);
        }
    }

    /// <summary>
    /// A 72-pixel dark bar docked to the top, with a title and subtitle at fixed positions.
    /// </summary>
    internal sealed class HeaderBar : Panel
    {
        private readonly Label _title = new Label { AutoSize = true, Font = Theme.Title, ForeColor = Color.White, BackColor = Color.Transparent, Location = new Point(20, 10) };
        private readonly Label _sub = new Label { AutoSize = true, Font = Theme.Sub, ForeColor = Theme.HeadSub, BackColor = Color.Transparent, Location = new Point(22, 44) };

        public HeaderBar()
        {
            Dock = DockStyle.Top;
            Height = 72;
            BackColor = Theme.Head;
            Controls.Add(_title);
            Controls.Add(_sub);
        }

        public void Set(string title, string sub)
        {
            _title.Text = title;
            // A null subtitle clears the line.
            _sub.Text = sub ?? "";
        }
    }
}
