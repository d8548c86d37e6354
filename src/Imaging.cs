using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Library {
	/// <summary>@en
	/// Image helpers for the Tip Popup
	/// </summary>
	public class Imaging {
		/// <summary>@en
		/// Fills the bitmap with pixel data given as Base64 text (32-bit ARGB, 4 bytes a pixel: B, G, R, A; rows top to bottom)
		/// </summary>
		public static void BitsFromBase64(Bitmap b, string data) {
			byte[] bits = Convert.FromBase64String(data);

			int row = b.Width * 4;
			if(bits.Length != row * b.Height) {
				throw new Exception("Library.Imaging - Image data has "+ bits.Length.ToString()+ " bytes {Expected "+ (row * b.Height).ToString()+ " for "+ b.Width.ToString()+ "x"+ b.Height.ToString()+ " pixels}");
			}

			BitmapData bd = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

			// Rows of 32-bit pixels need no padding, so the stride is the row length and the data is copied in one step.
			Marshal.Copy(bits, 0, bd.Scan0, bits.Length);

			b.UnlockBits(bd);
		}
	}
}
