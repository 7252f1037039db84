/*
 * Makes random passwords with the system cryptographic generator and shows one in a modal dialog
 * so it can be copied. Generate draws each character through one generator, then shuffles the
 * result. Show only displays the string it is given and does not store it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Drawing;

namespace Nashlyakvachat {
    static class Passwords {
        /// <summary>
        /// The four sets leave out I, O, l, 0 and 1. Generate draws one character from each set and
        /// the rest from all four together.
        /// </summary>
        const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        const string Lower = "abcdefghijkmnopqrstuvwxyz";
        const string Digit = "23456789";
        const string Sym = "!#$%&*+-=?@_";

        public static string Generate(int len) {
            const string all = Upper + Lower + Digit + Sym;
            using (var rng = RandomNumberGenerator.Create()) {
                // Each pick takes four fresh random bytes as an unsigned integer and uses its
                // remainder by the set length as the index, so the result is always inside the
                // set.
                Func<string, char> pick = (set) => { var b = new byte[4]; rng.GetBytes(b); return set[(int)(BitConverter.ToUInt32(b, 0) % (uint)set.Length)]; };
                // The first four characters cover each set once, and len minus four more come from
                // the combined set. For len 12 that is 4 + 8 = 12 characters, but any len below 4
                // still gives four.
                var c = new[] { pick(Upper), pick(Lower), pick(Digit), pick(Sym) }.Concat(Enumerable.Range(0, Math.Max(0, len - 4)).Select(_ => pick(all))).ToArray();
                // A Fisher–Yates shuffle with the same generator moves the four forced characters
                // off their fixed first positions. Index j falls in 0..i, so with i = 3 it is 0 to
                // 3.
                for (int i = c.Length - 1; i > 0; i--) { var b = new byte[4]; rng.GetBytes(b); int j = (int)(BitConverter.ToUInt32(b, 0) % (uint)(i + 1)); var t = c[i]; c[i] = c[j]; c[j] = t; }
                return new string(c);
            }
        }
        public static void Show(IWin32Window owner, string pw) {
            using (var f = new Form { Text = "Паролата на SQL", ClientSize = new Size(470, 200), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, Font = Theme.Base, BackColor = Color.White }) {
                var t = new TextBox { Text = pw, ReadOnly = true, Font = new Font("Consolas", 16), Width = 420, Location = new Point(24, 52), BackColor = Theme.Back };
                var note = new Label { Text = "Запиши я в паролите на клиента — тя не се праща никъде и няма да се покаже пак.", AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = Theme.Muted, Location = new Point(24, 16) };
                var copy = Theme.Primary("Копирай"); var ok = Theme.Secondary("Готово");
                copy.Location = new Point(24, 120); ok.Location = new Point(184, 120);
                // If the clipboard call throws, the error is ignored and the button keeps its old
                // caption.
                copy.Click += (s, e) => { try { Clipboard.SetText(pw); copy.Text = "Копирано ✓"; } catch (Exception) { } };
                ok.Click += (s, e) => f.Close();
                f.Controls.Add(note); f.Controls.Add(t); f.Controls.Add(copy); f.Controls.Add(ok);
                f.AcceptButton = ok; f.ShowDialog(owner);
            }
        }
    }
}
