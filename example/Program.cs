using System;
using System.Drawing;
using System.Windows.Forms;
using Library;

namespace Example {
	/// <summary>@en
	/// Example: a main window with a Tip Popup shown beside it with a fade; each clicked link's target is written to standard output
	/// </summary>
	public class Program {
		/// <summary>@en
		/// Markup shown when no text is given as the first argument
		/// </summary>
		private const string Sample =
			"~FONT,Arial,16,true,false,false~TipPopup example~CRLF~"+
			"~FONT,Arial,12,false,false,false~~COLOR,200,0,0,255~Red~COLOR,0,0,0,255~ text, and a picture: "+
			"~SCALE,4~~IMAGEDATA,4,4,yFAA/wDI///IUAD/AMj//wDI///IUAD/AMj//8hQAP/IUAD/AMj//8hQAP8AyP//AMj//8hQAP8AyP//yFAA/w==~~SCALE,1~~CRLF~~YTAB,-3~"+
			"~LINK,Click this link,example-link~";

		[STAThread]
		public static void Main(string[] args) {
			string text = args.Length > 0 ? args[0] : Sample;

			Form form = new Form();
			form.Text = "TipPopup example";
			form.StartPosition = FormStartPosition.Manual;
			form.Bounds = new Rectangle(40, 40, 320, 200);

			TipPopup tip = new TipPopup();
			tip.LinkClick += delegate(string link) {
				Console.WriteLine(link);
			};
			form.Shown += delegate {
				tip.DisplayOn(true, form, text, form.Right + 10, form.Top);
			};

			Application.Run(form);
		}
	}
}
