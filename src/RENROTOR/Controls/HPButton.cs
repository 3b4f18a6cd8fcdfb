/*
 * An owner-drawn WinForms button with two looks: a solid blue or red face with centred white text,
 * or a white link-style face with coloured regular text. The IsRedButton and IsLinkButton setters
 * and the mouse, focus and enabled handlers wired in InitializeComponent only change BackColor,
 * Font and Cursor, then invalidate. OnPaint reads those properties back through DrawButton, so
 * every visual change goes through SetNormalColor or SetLinkColor. A disabled normal button turns
 * gray and shows the default cursor.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RENROTOR.Controls
{
    public partial class HPButton : Button
    {
        private bool _IsRedButton = false;
        private bool _IsLinkButton = false;
        /// <summary>
        /// Controls the dotted focus border in DrawButton. It is set only while the button is
        /// enabled and cleared on any focus loss.
        /// </summary>
        private bool _gotFocus = false;
        /// <summary>
        /// Changing the colour keeps the current style. A link button stays white; otherwise the
        /// face is recoloured red or blue at once.
        /// </summary>
        public bool IsRedButton {
            get {
                return _IsRedButton;
            }
            set {
                _IsRedButton = value;
                if (!_IsLinkButton)
                    SetNormalColor();
                else
                    SetLinkColor();
            }
        }
        public bool IsLinkButton {
            get {
                return _IsLinkButton;
            }
            set {
                _IsLinkButton = value;
                if (value) {
                    SetLinkColor();
                } else {
                    SetNormalColor();
                }
            }
        }

        private void SetLinkColor() {
            this.Font = linkFont;
            this.BackColor = Color.White;
            this.Cursor = Cursors.Hand;
            this.Invalidate();
        }

        Color hpBlueNormal = System.Drawing.ColorTranslator.FromHtml("#0096D6");
        Color hpBlueHiLite = System.Drawing.ColorTranslator.FromHtml("#006699");
        Color hpRedNormal = System.Drawing.ColorTranslator.FromHtml("#FFD7410B");
        Color hpRedHiLite = System.Drawing.ColorTranslator.FromHtml("#C1401A");
        Color linkColor = System.Drawing.ColorTranslator.FromHtml("#007DBA");
        // One font for each style, so restyling reuses them instead of making new ones.
        Font normalFont = new Font(new FontFamily("Arial"), 9.75F, FontStyle.Bold);
        Font linkFont = new Font(new FontFamily("Arial"), 9.75F, FontStyle.Regular);
        /// <summary>
        /// 构造函数
        /// </summary>
        public HPButton() {
            // Field initializers have already run here, so the colours and fonts exist when
            // InitializeComponent calls SetNormalColor.
            InitializeComponent();
        }

        private void HPButton_GotFocus(object sender, System.EventArgs e) {
            if (Enabled)
                _gotFocus = true;
        }

        private void HPButton_LostFocus(object sender, System.EventArgs e) {
            _gotFocus = false;
        }

        /// <summary>
        /// Re-applying the style picks a gray or coloured face and the matching cursor for the new
        /// Enabled value of a normal button.
        /// </summary>
        private void HPButton_EnabledChanged(object sender, System.EventArgs e) {
            if (IsLinkButton) {
                SetLinkColor();
            } else {
                SetNormalColor();
            }
        }
        protected override void OnPaint(PaintEventArgs pe) {
            SuspendLayout();
            Graphics g = pe.Graphics;
            DrawButton(g);
            ResumeLayout();
        }
        private void DrawButton(Graphics g) {
            // h is one fifth of the height and sets the corner radius. For a 40 px button h is 8:
            // the two rectangles cover (0,0)-(W-8,32) and (8,8)-(W,40). The 16 px ellipses then
            // fill the top-right and bottom-left gaps. Those two corners come out round and the
            // other two stay square.
            int h = this.Height / 5;
            // Clearing to white first leaves the areas outside the face white.
            g.Clear(Color.White);
            SolidBrush mySolidBrush = new SolidBrush(this.BackColor);
            g.FillRectangle(mySolidBrush, 0, 0, this.Width - h, this.Height - h);
            g.FillRectangle(mySolidBrush, h, h, this.Width - h, this.Height - h);

            if (_gotFocus) {
                Rectangle myRectangle = new Rectangle(new Point(0, 0), new Size(Width, Height));
                ControlPaint.DrawBorder(g, myRectangle, Color.Black, ButtonBorderStyle.Dotted);
            }


            // Smoothing is set after the rectangles are filled, so it applies to the curved
            // corners.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(mySolidBrush, this.Width - h * 2, 0, h * 2, h * 2);
            g.FillEllipse(mySolidBrush, 0, this.Height - h * 2, h * 2, h * 2);

            SolidBrush foreBrush = IsLinkButton ? new SolidBrush(linkColor) : new SolidBrush(Color.White);

            SizeF textSize = g.MeasureString(this.Text, this.Font);
            // The text is centred by subtracting half its measured size from the control's centre.
            // Text wider than the button starts left of zero and is clipped on both sides.
            g.DrawString(this.Text, this.Font, foreBrush, this.Width / 2 - textSize.Width / 2, this.Height / 2 - textSize.Height / 2);
            mySolidBrush.Dispose();
            foreBrush.Dispose();
        }

        private void HPButton_MouseEnter(object sender, System.EventArgs e) {
            if (Enabled) {
                if (!IsLinkButton) {
                    // Hover darkens the colour; the matching MouseLeave restores it through
                    // SetNormalColor or SetLinkColor.
                    this.BackColor = _IsRedButton ? hpRedHiLite : hpBlueHiLite;
                } else {
                    this.BackColor = Color.White;
                }
                this.Invalidate();
            }
        }

        private void SetNormalColor() {
            // Normal styling also turns link mode off, so only SetLinkColor keeps a button
            // link-styled.
            _IsLinkButton = false;
            this.Font = normalFont;
            if (Enabled) {
                this.BackColor = _IsRedButton ? hpRedNormal : hpBlueNormal;
                this.Cursor = Cursors.Hand;
            } else {
                this.BackColor = Color.Gray;
                this.Cursor = Cursors.Default;
            }
            this.Invalidate();
        }

        private void HPButton_MouseLeave(object sender, System.EventArgs e) {
            // Restores the resting colour for the current style, which undoes the hover colour set
            // on MouseEnter.
            if (IsLinkButton) {
                SetLinkColor();
            } else {
                SetNormalColor();
            }
        }
    }
}
