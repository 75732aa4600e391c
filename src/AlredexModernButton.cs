using System.Drawing;
using System.Windows.Forms;

namespace GarsaLor
{
    /// <summary>Flat dark button whose border and hover take the accent colour.</summary>
    public class AlredexModernButton : Button
    {
        private Color _accent = Color.FromArgb(0, 210, 215);

        public AlredexModernButton()
        {
            FlatStyle = FlatStyle.Flat;
            BackColor = Color.FromArgb(20, 22, 36);
            ForeColor = Color.FromArgb(228, 230, 244);
            UseVisualStyleBackColor = false;
            ApplyAccent();
        }

        public Color AccentColor
        {
            get { return _accent; }
            set { _accent = value; ApplyAccent(); Invalidate(); }
        }

        private void ApplyAccent()
        {
            FlatAppearance.BorderColor = Color.FromArgb(150, _accent);
            FlatAppearance.MouseOverBackColor = Color.FromArgb(60, _accent);
            FlatAppearance.MouseDownBackColor = Color.FromArgb(100, _accent);
        }
    }
}
