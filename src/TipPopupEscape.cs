using System;

namespace Library {
	/// <summary>@en
	/// Escape conversion class of text to use the TipPopup class 
	/// </summary>
	public class TipPopupEscape {
		/// <summary>@en
		/// TipPopup text escape converter (Out)
		/// </summary>
		public static string Out(string t) {
			// Underscores are doubled first so the underscores added before tildes in the next
			// step are not doubled again.
			t = t.Replace("_", "__");
			t = t.Replace("~", "_~");

			return t;
		}

		/// <summary>@en
		/// TipPopup text escape converter (In)
		/// </summary>
		public static string In(string t) {
			string tt = string.Empty;

			bool chr_escape = false;

			// Any character after an underscore is kept as is; a trailing lone underscore is
			// dropped.
			for(int i = 0; i < t.Length; i++) {
				char c = t[i];
				if(!chr_escape && c == '_') {
					chr_escape = true;
				} else {
					tt += c;
					chr_escape = false;
				}
			}

			return tt;
		}
	}
}
