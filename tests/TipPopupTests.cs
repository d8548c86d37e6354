/*
 * Exercises TipPopup through its public calls and checks the result by reading its private TheInfo
 * and TheShadow forms through reflection, painting them to bitmaps, sampling the screen and
 * driving the message loop with Pump. Each test gets a fresh owner form and popup, and Dispose
 * hides the popup before disposing the owner. Measure shows markup without fading and reads back
 * the window size, so layout tests compare sizes instead of pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Library.Tests {
	/// <summary>@en
	/// Tests of the TipPopup jobs, run under Mono on an Xvfb display with the user32 stand-in
	/// </summary>
	public class TipPopupTests : IDisposable {
		private Form owner = new Form();
		private TipPopup tip = new TipPopup();

		public void Dispose() {
			tip.DisplayOff();
			owner.Dispose();
		}

		private Form Window(string name) {
			// Reads a private instance field of TipPopup by name, so a renamed field makes every
			// caller fail here.
			return (Form) typeof(TipPopup).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tip);
		}

		// Runs the message loop until done is true, for 5 seconds at most unless told otherwise.
		private static bool Pump(Func<bool> done, int seconds = 5) {
			// Timing out returns false instead of throwing, which lets a test assert that
			// something never happened within the wait.
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while(!done()) {
				if(DateTime.Now > end) {
					return false;
				}
				Application.DoEvents();
				Thread.Sleep(5);
			}
			return true;
		}

		private Bitmap Painted() {
			Form f = Window("TheInfo");
			Bitmap b = new Bitmap(f.Width, f.Height);
			// DrawToBitmap paints the form's own content, so the result does not depend on other
			// windows covering it on screen.
			f.DrawToBitmap(b, new Rectangle(0, 0, f.Width, f.Height));
			return b;
		}

		private bool PaintedHas(Func<Color, bool> match) {
			Bitmap b = Painted();
			for(int x = 0; x < b.Width; x++) {
				for(int y = 0; y < b.Height; y++) {
					if(match(b.GetPixel(x, y))) {
						return true;
					}
				}
			}
			return false;
		}

		private Size Measure(string text) {
			tip.DisplayOn(false, owner, text, 0, 0);
			Size s = Window("TheInfo").Size;
			tip.DisplayOff();
			return s;
		}

		private static string Pixels(params Color[] colors) {
			List<byte> bits = new List<byte>();
			foreach(Color c in colors) {
				// Bytes go in B, G, R, A order to match the 32-bit layout that
				// Imaging.BitsFromBase64 copies straight into the bitmap.
				bits.AddRange(new byte[] { c.B, c.G, c.R, c.A });
			}
			return Convert.ToBase64String(bits.ToArray());
		}

		private static void Click(Form f, string method, int x, int y) {
			// Calls the protected Control handler directly with a single left-button event, so no
			// real pointer is needed.
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
		}

		[Fact]
		public void DisplayOnShowsAtOnceWithShadowBackgroundAndEdge() {
			tip.ColorBack = Color.FromArgb(0, 128, 0);
			tip.DisplayOn(false, owner, "Hello", 30, 40);

			Assert.True(tip.State);
			Assert.Equal("Hello", tip.Text);
			Size text;
			using(Graphics g = Graphics.FromImage(new Bitmap(1, 1))) {
				text = g.MeasureString("Hello", new Font("Arial", 12, FontStyle.Regular, GraphicsUnit.Pixel)).ToSize();
			}
			// The info window is expected 8 pixels wider and taller than the measured text, at
			// exactly the given position; the shadow window, tested next, has the same size
			// shifted by 6 pixels right and down.
			Assert.Equal(new Rectangle(30, 40, text.Width + 8, text.Height + 8), Window("TheInfo").Bounds);
			Assert.Equal(new Rectangle(36, 46, text.Width + 8, text.Height + 8), Window("TheShadow").Bounds);

			Bitmap screen = new Bitmap(1, 1);
			// Waits until the screen pixel 3 pixels inside the window's corner shows the back
			// color, which proves the window is really on screen and not only sized.
			Assert.True(Pump(() => {
				using(Graphics g = Graphics.FromImage(screen)) {
					g.CopyFromScreen(33, 43, 0, 0, new Size(1, 1));
				}
				return screen.GetPixel(0, 0).ToArgb() == tip.ColorBack.ToArgb();
			}));
			Bitmap b = Painted();
			// A raised edge is light at the top left and dark at the bottom right, so the first
			// corner must be brighter.
			Assert.True(b.GetPixel(0, 0).GetBrightness() > b.GetPixel(b.Width - 1, b.Height - 1).GetBrightness());

			tip.DisplayOff();
			Assert.False(tip.State);
			Assert.False(Window("TheInfo").IsHandleCreated);
		}

		// Runs the message loop until done is true and gives the info window's opacities seen on the way.
		private List<double> Opacities(Func<bool> done) {
			Form info = Window("TheInfo");
			List<double> seen = new List<double>();
			Assert.True(Pump(() => {
				// Records only while the popup counts as shown, and only when the opacity changes,
				// so the list holds the distinct fade steps.
				if(tip.State && (seen.Count == 0 || seen[seen.Count - 1] != info.Opacity)) {
					seen.Add(info.Opacity);
				}
				return done();
			}));
			return seen;
		}

		[Fact]
		public void FadeInRisesOverTicksAndFadeOutHides() {
			tip.DisplayOn(true, owner, "Fade", 10, 10);
			Assert.False(tip.State);
			List<double> seen = Opacities(() => tip.State && Window("TheInfo").Opacity == 1.0);
			// A fade is expected to move in steps of 0.2, with State staying false until fading in
			// has begun and true until fading out has finished.
			Assert.Equal(new double[] { 0.0, 0.2, 0.4, 0.6, 0.8, 1.0 }, seen);

			tip.DisplayOff(true);
			Assert.True(tip.State);
			seen = Opacities(() => !tip.State);
			Assert.Equal(new double[] { 1.0, 0.8, 0.6, 0.4, 0.2, 0.0 }, seen);
			Assert.False(Window("TheInfo").IsHandleCreated);
		}

		[Fact]
		public void DisplayTimerAppearsThenGoesAndDisplayOffDropsIt() {
			foreach(bool fade in new bool[] { false, true }) {
				tip.DisplayTimer(fade, owner, "Timed", 10, 10, 2, 10);
				Assert.False(tip.State);
				Assert.True(Pump(() => tip.State));
				Assert.True(Pump(() => !tip.State));
			}

			tip.DisplayTimer(false, owner, "Dropped", 10, 10, 1, 10);
			// Hiding before a timed show begins must cancel it, so nothing appears during the next
			// second; a later DisplayTimer call must still work.
			tip.DisplayOff();
			Assert.False(Pump(() => tip.State, 1));
			tip.DisplayTimer(false, owner, "Next", 10, 10, 1, 10);
			Assert.True(Pump(() => tip.State));
		}

		[Fact]
		public void LayoutCodesPlaceAndSizeTheText() {
			Size a = Measure("a");
			Assert.Equal(a, Measure("~BOOKMARK~a"));
			// A second line adds 14 pixels of height for this text.
			Assert.Equal(a.Height + 14, Measure("a~CRLF~a").Height);
			Assert.Equal(a.Width + 100, Measure("~XTAB,100~a").Width);
			Assert.Equal(a.Height + 50, Measure("~YTAB,50~a").Height);
			// A negative Y tab moves the next text up, so two lines take less than twice the
			// single height.
			Assert.Equal(2 * a.Height - 8, Measure("a~YTAB,-1~a").Height);
			Size big = Measure("~FONT,Arial,24,false,false,false~a");
			Assert.True(big.Height > a.Height);
			// SCALE,2 at the default size 12 is expected to lay out like a size 24 font.
			Assert.Equal(big, Measure("~SCALE,2~a"));
		}

		[Fact]
		public void ColorTakesRedGreenBlueAlphaAndShadowDarkensBelow() {
			tip.DisplayOn(false, owner, "~COLOR,255,0,0,255~~FONT,Arial,30,true,false,false~MM", 0, 0);
			Assert.True(PaintedHas(c => c.R > 200 && c.G < 60 && c.B < 60));

			// Red text on red: only a shadow gives a darker red.
			tip.ColorBack = Color.Red;
			tip.DisplayOn(false, owner, "~SHADOW,true~~COLOR,255,0,0,255~~FONT,Arial,30,true,false,false~MM", 0, 0);
			// On a red background red text cannot be told apart, so only a shadow can give a pixel
			// darker than R 230.
			Assert.True(PaintedHas(c => c.R < 230 && c.G < 30));
		}

		[Fact]
		public void LinkTurnsPointerToHandAndRaisesItsTarget() {
			List<string> clicked = new List<string>();
			tip.LinkClick += delegate(string link) {
				clicked.Add(link);
			};
			tip.DisplayOn(false, owner, "ab~LINK,Go there,target-1~", 0, 0);
			Form info = Window("TheInfo");
			Size s = info.Size;
			Assert.True(PaintedHas(c => c.ToArgb() == SystemColors.HotTrack.ToArgb()));

			// The link ends the line, so a point 8 pixels from the right edge lies on it.
			Click(info, "OnMouseMove", s.Width - 8, 10);
			Assert.Equal(Cursors.Hand, info.Cursor);
			// A press away from the link must raise nothing and put the pointer back to the
			// default.
			Click(info, "OnMouseDown", 1, 1);
			Assert.Empty(clicked);
			Assert.Equal(Cursors.Default, info.Cursor);
			Click(info, "OnMouseDown", s.Width - 8, 10);
			Assert.Equal(new string[] { "target-1" }, clicked);
		}

		[Fact]
		public void ImagesAreDecodedScaledAndShadowed() {
			tip.ColorBack = Color.White;
			string data = Pixels(Color.Red, Color.Blue, Color.Red, Color.Blue);
			tip.DisplayOn(false, owner, "~SHADOW,true~~SCALE,4~~IMAGEDATA,2,2," + data + "~", 0, 0);
			// Two pixels at scale 4 make 8 by 8, plus the 8 pixels of margin gives 16 by 16; (5,7)
			// falls in the red first column and (10,7) in the blue second.
			Assert.Equal(new Size(16, 16), Window("TheInfo").Size);
			Bitmap b = Painted();
			Assert.True(b.GetPixel(5, 7).R > 200 && b.GetPixel(5, 7).B < 60);
			Assert.True(b.GetPixel(10, 7).B > 200 && b.GetPixel(10, 7).R < 60);
			Assert.True(b.GetPixel(13, 13).GetBrightness() < 0.9f);

			string path = Path.GetTempFileName();
			using(Bitmap picture = new Bitmap(3, 2)) {
				picture.Save(path, ImageFormat.Png);
			}
			// A 3 by 2 file at scale 2 is 6 by 4, plus the margin gives 14 by 12.
			Assert.Equal(new Size(14, 12), Measure("~SCALE,2~~IMAGE," + path + "~"));
			File.Delete(path);

			// One pixel of data for a 2 by 2 image fails the byte count check in Imaging, and the
			// popup must stay hidden.
			Exception e = Assert.Throws<Exception>(() => tip.DisplayOn(false, owner, "~IMAGEDATA,2,2," + Pixels(Color.Red) + "~", 0, 0));
			Assert.StartsWith("Library.Imaging - ", e.Message);
			Assert.False(tip.State);
		}

		[Fact]
		public void MarkupErrorsThrowAndShowNothing() {
			string[,] cases = {
				{ "~NOPE~", "Unknown control code \"NOPE\"" },
				{ "~CRLF,1~", "\"CRLF\" has the wrong number of parameters" },
				{ "~XTAB,ten~", "Parameter 1 is not Int32" },
				{ "~SCALE,big~", "Parameter 1 is not Single" },
				{ "~FONT,Arial,12,yes,false,false~", "Parameter 3 is not Boolean" },
				{ "text~CRLF", "Control code incomplete" },
			};
			for(int i = 0; i < cases.GetLength(0); i++) {
				Exception e = Assert.Throws<Exception>(() => tip.DisplayOn(false, owner, cases[i, 0], 0, 0));
				Assert.Contains(cases[i, 1], e.Message);
				Assert.False(tip.State);
				Assert.False(Window("TheInfo").IsHandleCreated);
			}
		}

		[Fact]
		public void EscapedTextShowsLiterallyAndComesBack() {
			string text = "a~CRLF~b_c,~NOPE~__";
			Assert.Equal(text, TipPopupEscape.In(TipPopupEscape.Out(text)));
			// Escaped control codes must show as plain text, so nothing like CRLF adds a line.
			Assert.Equal(Measure("a").Height, Measure(TipPopupEscape.Out(text)).Height);
		}
	}
}
