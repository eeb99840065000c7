/*
 * Renders InkButton controls with DrawToBitmap on a black 300×300 form and samples pixels. The
 * corner pixel must be the black form showing through the rounded corner. Interior pixels must be
 * the back colour, or for a game tile, the artwork in its upper part and the back colour in its
 * caption strip. The plain button must also raise Click when PerformClick is called.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

public class InkButtonTests
{
    /// <summary>
    /// The control is added to a black form first, so its uncovered corners capture as black. The
    /// bitmap is sized to the control, and the caller owns and disposes it.
    /// </summary>
    private static Bitmap Draw(Control control)
    {
        using (Form form = new Form { BackColor = Color.Black, ClientSize = new Size(300, 300) })
        {
            form.Controls.Add(control);
            Bitmap bitmap = new Bitmap(control.Width, control.Height);
            control.DrawToBitmap(bitmap, new Rectangle(0, 0, control.Width, control.Height));
            return bitmap;
        }
    }

    [Fact]
    public void PlainButtonIsRoundedInItsBackColor()
    {
        InkButton button = new InkButton { Text = "", Bounds = new Rectangle(0, 0, 160, 44), BackColor = Color.FromArgb(255, 211, 77) };
        using (Bitmap bitmap = Draw(button))
        {
            Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            Assert.Equal(button.BackColor.ToArgb(), bitmap.GetPixel(80, 40).ToArgb());
        }
        bool clicked = false;
        button.Click += delegate { clicked = true; };
        button.PerformClick();
        Assert.True(clicked);
    }

    [Fact]
    public void GameTileShowsArtworkAboveItsCaption()
    {
        Bitmap art = new Bitmap(10, 10);
        using (Graphics g = Graphics.FromImage(art)) g.Clear(Color.Red);
        InkButton tile = new InkButton { Text = "", Bounds = new Rectangle(0, 0, 200, 200), BackColor = Color.FromArgb(23, 29, 39), GameArtwork = art, GameCaption = "" };
        using (Bitmap bitmap = Draw(tile))
        {
            Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            // The artwork is all red, so red at (100, 40) in the 200-pixel-high tile shows the art
            // fills the upper area. The back colour at (100, 190) is the caption strip near the
            // bottom.
            Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(100, 40).ToArgb());
            Assert.Equal(tile.BackColor.ToArgb(), bitmap.GetPixel(100, 190).ToArgb());
        }
    }
}
