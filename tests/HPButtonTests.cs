/*
 * Tests of HPButton's colors, cursor, font and focus border. A nested subclass exposes the
 * protected mouse, focus and paint handlers, so states can be driven without a shown window or
 * real input. Html turns hex strings into ARGB integers, and every color is compared that way
 * because Color equality also compares whether a color is named.
 */
using RENROTOR.Controls;
using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace RENROTOR.Tests
{
    public class HPButtonTests
    {
        private class Button : HPButton
        {
            public void Enter() => OnMouseEnter(EventArgs.Empty);
            public void Leave() => OnMouseLeave(EventArgs.Empty);
            public void Focused() => OnGotFocus(EventArgs.Empty);

            /// <summary>
            /// Paints the button through OnPaint into a bitmap of its own size and reads one pixel
            /// back, so the result is exactly what the paint code draws.
            /// </summary>
            public Color Pixel(int x, int y)
            {
                using (var bitmap = new Bitmap(Width, Height))
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                        OnPaint(new PaintEventArgs(graphics, ClientRectangle));
                    return bitmap.GetPixel(x, y);
                }
            }
        }

        private static int Html(string color) => ColorTranslator.FromHtml(color).ToArgb();

        [Fact]
        public void Button_IsBlueAndDarkerUnderTheMouse()
        {
            using (var button = new Button())
            {
                // A fresh button is blue, shows the hand cursor and uses a bold font.
                Assert.Equal(Html("#0096D6"), button.BackColor.ToArgb());
                Assert.Equal(Cursors.Hand, button.Cursor);
                Assert.True(button.Font.Bold);

                button.Enter();
                // Hovering darkens the blue, and leaving restores it.
                Assert.Equal(Html("#006699"), button.BackColor.ToArgb());
                button.Leave();
                Assert.Equal(Html("#0096D6"), button.BackColor.ToArgb());
            }
        }

        [Fact]
        public void RedButton_UsesTheRedPalette()
        {
            using (var button = new Button { IsRedButton = true })
            {
                // The red flag switches both the base color and the hover color.
                Assert.Equal(Html("#D7410B"), button.BackColor.ToArgb());
                button.Enter();
                Assert.Equal(Html("#C1401A"), button.BackColor.ToArgb());
            }
        }

        [Fact]
        public void LinkButton_StaysWhiteAndKeepsItsStyle()
        {
            using (var button = new Button { IsLinkButton = true })
            {
                // Setting the red flag after the link flag still leaves the button white while
                // hovered.
                button.IsRedButton = true;
                button.Enter();
                Assert.Equal(Color.White.ToArgb(), button.BackColor.ToArgb());
                Assert.False(button.Font.Bold);
                Assert.True(button.IsLinkButton);

                button.IsLinkButton = false;
                // Clearing the link flag brings back the red base color, so the red flag set
                // earlier was kept.
                Assert.Equal(Html("#D7410B"), button.BackColor.ToArgb());
            }
        }

        [Fact]
        public void DisabledButton_IsGreyAndIgnoresTheMouse()
        {
            using (var button = new Button { Enabled = false })
            {
                // A disabled button is gray with the default cursor, and hovering does not change
                // its color.
                Assert.Equal(Color.Gray.ToArgb(), button.BackColor.ToArgb());
                Assert.Equal(Cursors.Default, button.Cursor);
                button.Enter();
                Assert.Equal(Color.Gray.ToArgb(), button.BackColor.ToArgb());

                button.Enabled = true;
                // Enabling it again restores the blue base color.
                Assert.Equal(Html("#0096D6"), button.BackColor.ToArgb());
            }
        }

        [Fact]
        public void FocusedButton_DrawsADottedBorder()
        {
            using (var button = new Button { Size = new Size(100, 40) })
            {
                Assert.Equal(Html("#0096D6"), button.Pixel(0, 0).ToArgb());
                // The rounded corners leave their outer pixel white.
                Assert.Equal(Color.White.ToArgb(), button.Pixel(99, 0).ToArgb());

                button.Focused();
                // Focus draws a black dotted border, which covers the top-left pixel.
                Assert.Equal(Color.Black.ToArgb(), button.Pixel(0, 0).ToArgb());
            }
        }
    }
}
