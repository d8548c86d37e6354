using System;
using System.Drawing;
using System.Windows.Forms;

namespace Library {
	/// <summary>@en
	/// Drawing effects for the Tip Popup
	/// </summary>
	public class Effects {
		/// <summary>@en
		/// Draws a raised 3D edge along the rectangle (light top and left, dark bottom and right)
		/// </summary>
		public static void Make3dEdge(Graphics g, Rectangle r) {
			ControlPaint.DrawBorder3D(g, r, Border3DStyle.Raised);
		}
	}
}
