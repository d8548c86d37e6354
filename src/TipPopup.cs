/*
 * Shows a borderless popup that does not take focus, with a translucent black shadow window offset
 * behind it, and lays out its content from text containing '~'-delimited control codes.
 * MakeDisplay runs twice for the same text. The first run draws onto a 1x1 bitmap only to measure
 * the size used to place both windows. The second run comes from the info window's Paint handler
 * and draws the content. Each run rebuilds link_list, which the mouse handlers hit-test. Showing
 * and hiding, with or without fade, are queued as TaskItems that a 50 ms timer processes one at a
 * time from the front, and the timer runs only while the queue is non-empty.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Globalization;

namespace Library {
	/// <summary>@en
	/// Class to display information messages on the screen
	/// </summary>
	public class TipPopup {
		/// <summary>@en
		/// Draws a Tip Popup onto the screen [constructor]
		/// </summary>
		public TipPopup() {
			// the_state is true from the moment showing starts (including fade step 0) until
			// hiding completes.
			the_state = false;
			the_text = String.Empty;
			link_list = new ArrayList();
			// The shadow window is filled black and shown at opacity 0.25. The info window paints
			// the actual content.
			TheShadow = new TipForm();
			TheShadow.Paint += new PaintEventHandler(this.Paint_Shadow);
			TheInfo = new TipForm();
			TheInfo.Paint += new PaintEventHandler(this.Paint_Info);
			TheInfo.MouseDown += new MouseEventHandler(this.Info_MouseDown);
			TheInfo.MouseMove += new MouseEventHandler(this.Info_MouseMove);
			TheInfo.MouseLeave += new EventHandler(this.Info_MouseLeave);
			TheTimer = new Timer();
			// Waits passed to DisplayTimer are counted in these ticks, so a wait of 20 is about
			// one second.
			TheTimer.Interval = 50;
			TheTimer.Tick += new EventHandler(this.Tick);
			// p_indent is the margin in pixels around the content, and p_shadow is how far the
			// shadow window sits right of and below the info window.
			p_indent = 4;
			p_shadow = 6;
			c_back = Color.FromKnownColor(KnownColor.Info);
			TaskStack = new ArrayList();
		}

		/// <summary>@en
		/// Clear the Tip Popup from the screen [destructor]
		/// </summary>
		~TipPopup() {
			// The finalizer runs on its own thread, so the windows and the timer are left to the
			// thread that created them.
			if(!TheInfo.InvokeRequired) {
				DisplayOff();
			}
		}

		/// <summary>@en
		/// State of the Tip Popup
		/// </summary>
		/// @param True for showing / false for hiding
		public bool State {
			get {
				return the_state;
			}
		}

		/// <summary>@en
		/// Display text for the Tip Popup
		/// </summary>
		/// @param the_text Will be filled with the final text for displaying
		public string Text {
			get {
				return the_text;
			}
		}

		/// <summary>@en
		/// Color for displaying the background of the Tip Popup
		/// </summary>
		/// @param c_back Background color. (e.g. background of a ToolTip is Color.FromKnownColor(KnownColor.Info) )
		public Color ColorBack {
			get {
				return c_back;
			}
			set {
				c_back = value;
			}
		}

		/// <summary>@en
		/// Show the Tip Popup on the screen with automatic turn off at the specified times with a fade effect
		/// </summary>
		/// @param fade True for fading ON and OFF
		/// @param the_form Control outlet object that contains the informational message
		/// @param text Display text (with control codes)
		/// @param x_pos Window X position
		/// @param y_pos Window Y position
		/// @param t_on Time until the display starts (in timer ticks)
		/// @param t_off Time until the display ends (in timer ticks)
		public void DisplayTimer(bool fade, Form the_form, string text, int x_pos, int y_pos, int t_on, int t_off) {
			// Any queued tasks are dropped and a visible popup is hidden before the new text is
			// measured.
			DisplayOff();
			the_text = text;

			// This measuring pass passes show=false, so MakeDisplay only computes the size and
			// link rectangles. A malformed control code throws here, before either window is
			// positioned.
			Bitmap measure_bitmap = new Bitmap(1, 1);
			Graphics measure_graphics = Graphics.FromImage(measure_bitmap);
			Size t_size;
			try {
				t_size = MakeDisplay(measure_graphics, false, the_text);
			} finally {
				measure_graphics.Dispose();
				measure_bitmap.Dispose();
			}

			// MouseDown later reactivates this owner form after a click on the popup.
			TheShadow.Owner = the_form;
			TheInfo.Owner = the_form;

			// For a popup at (100,50) of size 200x80, the shadow covers (106,56) to (306,136).
			TheShadow.Area(x_pos + p_shadow, y_pos + p_shadow, t_size.Width, t_size.Height);
			TheInfo.Area(x_pos, y_pos, t_size.Width, t_size.Height);

			if(fade) {
				// The tasks run in sequence, so the second wait starts after the fade-in finishes.
				// With t_on 10 and t_off 60, the fade-in begins after 10 ticks and takes 6 ticks,
				// then 50 more ticks pass before the 6-tick fade-out.
				StackPush(new TaskItem(t_on, (int) TaskType.TASK_FADE_IN));
				StackPush(new TaskItem(t_off-t_on, (int) TaskType.TASK_FADE_OUT));
			} else {
				// DISPOFF waits t_off-t_on further ticks, counted from the tick on which DISPON
				// ran.
				StackPush(new TaskItem(t_on, (int) TaskType.TASK_DISPON));
				StackPush(new TaskItem(t_off-t_on, (int) TaskType.TASK_DISPOFF));
			}
		}

		/// <summary>@en
		/// Show the Tip Popup on the screen
		/// </summary>
		/// @param fade True for fading ON 
		/// @param the_form Control outlet object that contains the informational message
		/// @param text Display text (with control codes)
		/// @param x_pos Window X position
		/// @param y_pos Window Y position
		public void DisplayOn(bool fade, Form the_form, string text, int x_pos, int y_pos) {
			DisplayOff();
			the_text = text;

			Bitmap measure_bitmap = new Bitmap(1, 1);
			Graphics measure_graphics = Graphics.FromImage(measure_bitmap);
			Size t_size;
			try {
				t_size = MakeDisplay(measure_graphics, false, the_text);
			} finally {
				measure_graphics.Dispose();
				measure_bitmap.Dispose();
			}

			TheShadow.Owner = the_form;
			TheInfo.Owner = the_form;

			TheShadow.Area(x_pos + p_shadow, y_pos + p_shadow, t_size.Width, t_size.Height);
			TheInfo.Area(x_pos, y_pos, t_size.Width, t_size.Height);

			if(fade) {
				// A wait of 0 means the first fade step happens on the next tick.
				StackPush(new TaskItem(0, (int) TaskType.TASK_FADE_IN));
			} else {
				the_state = true;
				// This reaches the same final state as the last fade-in step: info fully opaque
				// with transparency off, and shadow at 0.25.
				TheShadow.Opacity = 0.0;
				TheInfo.Opacity = 0.0;
				TheShadow.DisplayOn();
				TheInfo.DisplayOn();
				TheInfo.Opacity = 1.0;
				TheInfo.AllowTransparency = false;
				TheShadow.Opacity = 0.25;
			}
		}

		/// <summary>@en
		/// Clear the Tip Popup from the screen
		/// </summary>
		public void DisplayOff() {
			DisplayOff(false);
		}

		/// <summary>@en
		/// Clear the Tip Popup from the screen
		/// </summary>
		/// @param fade True for fading OFF
		public void DisplayOff(bool fade) {
			// Pending tasks are discarded first, so a hide cancels any scheduled show or fade
			// still in the queue.
			StackReset();

			// If the popup is not visible, only the queue is cleared and no fade-out is queued.
			if(the_state) {
				if(fade) {
					// StackReset has stopped the timer, and StackPush restarts it because the
					// queue is now empty.
					StackPush(new TaskItem(0, (int) TaskType.TASK_FADE_OUT));
				} else {
					TheShadow.Opacity = 0.0;
					TheInfo.Opacity = 0.0;
					TheShadow.DisplayOff();
					TheInfo.DisplayOff();

					the_state = false;
				}
			}
		}

		/// <summary>
		/// The timer is stopped only when entries existed, because StackPull already disables it
		/// after the last item.
		/// </summary>
		private void StackReset() {
			if(TaskStack.Count == 0) {
				return;
			}

			TaskStack.Clear();
			TheTimer.Enabled = false;
		}

		/// <summary>
		/// The timer is enabled when the queue goes from empty to non-empty, so it runs exactly
		/// while tasks remain.
		/// </summary>
		private void StackPush(TaskItem i) {
			if(TaskStack.Count == 0) {
				TheTimer.Enabled = true;
			}

			TaskStack.Add(i);
		}

		/// <summary>
		/// Tick calls this when the front task completes, and the following task starts on the next
		/// tick.
		/// </summary>
		private void StackPull() {
			if(TaskStack.Count == 0) {
				return;
			}

			TaskStack.RemoveAt(0);

			if(TaskStack.Count == 0) {
				TheTimer.Enabled = false;
			}
		}

		/// <summary>
		/// parms[0] holds the code name, so n counts only the arguments. For example,
		/// ~FONT,Arial,12,true,false,false~ yields 6 entries and needs n=5.
		/// </summary>
		private void TestCount(ArrayList parms, int n) {
			if(parms.Count - 1 != n) {
				throw new Exception("Library.TipPopup - Control code \""+ (string) parms[0]+ "\" has the wrong number of parameters");
			}
		}

		/// <summary>
		/// Parsing uses the invariant culture, so a value like "1.5" in GetSingle reads the same on
		/// every locale. Any conversion failure is rethrown with the code name and the parameter
		/// index.
		/// </summary>
		private int GetInt32(ArrayList parms, int i) {
			int z = 0;

			try {
				z = Convert.ToInt32(((string) parms[i]).Trim(), CultureInfo.InvariantCulture);
			} catch {
				throw new Exception("Library.TipPopup - Control code \""+ ((string) parms[0]).Trim()+ "\" has an invalid parameter {Parameter "+ i.ToString()+ " is not Int32}");
			}

			return z;
		}

		private float GetSingle(ArrayList parms, int i) {
			float z = 0;

			try {
				z = Convert.ToSingle(((string) parms[i]).Trim(), CultureInfo.InvariantCulture);
			} catch {
				throw new Exception("Library.TipPopup - Control code \""+ ((string) parms[0]).Trim()+ "\" has an invalid parameter {Parameter "+ i.ToString()+ " is not Single}");
			}

			return z;
		}

		private bool GetBoolean(ArrayList parms, int i) {
			bool z = false;

			try {
				z = Convert.ToBoolean(((string) parms[i]).Trim(), CultureInfo.InvariantCulture);
			} catch {
				throw new Exception("Library.TipPopup - Control code \""+ ((string) parms[0]).Trim()+ "\" has an invalid parameter {Parameter "+ i.ToString()+ " is not Boolean}");
			}

			return z;
		}

		/// <summary>
		/// Returns the index of the first link whose rectangle contains the point in info-window
		/// client coordinates, or -1. The rectangles come from the most recent MakeDisplay pass.
		/// </summary>
		private int LinkTest(int x, int y) {
			int z = -1;

			for(int i = 0; i < link_list.Count; i++) {
				LinkItem li = (LinkItem) link_list[i];

				if(li.area.Contains(x, y)) {
					z = i;

					break;
				}
			}

			return z;
		}

		/// <summary>
		/// In text mode, characters collect into word until '~' flushes the word in the current
		/// style and opens a code. Inside a code, ',' splits parameters and the closing '~'
		/// executes the code. As a result, style codes affect only text that follows them. The
		/// returned size includes p_indent on the right and bottom. With show true, the content is
		/// also drawn onto g.
		/// </summary>
		private Size MakeDisplay(Graphics g, bool show, string text) {
			// Clearing here means the links always match the last text laid out, whether that pass
			// measured or painted.
			link_list.Clear();

			Size t_size = Size.Empty;

			Point t_pos = Point.Empty;
			t_pos.X = p_indent;
			t_pos.Y = p_indent;

			// These defaults are reset on every call, so each pass starts with Arial at 12 px,
			// InfoText colour, no shadow and scale 1.
			Color d_color = Color.FromKnownColor(KnownColor.InfoText);
			int r = 0;
			int gg= 0;
			int b = 0;
			int a = 0;
			bool d_shadow = false;

			string f_name = "Arial";
			int f_size = 12;
			bool f_bold = false;
			bool f_under = false;
			bool f_italic = false;

			float scale = 1.0f;

			string word = string.Empty;
			string com = string.Empty;

			ArrayList parms = new ArrayList();

			bool chr_com = false;
			bool chr_escape = false;

			// The extra iteration at i == text.Length flushes the last word. Reaching it with a
			// code still open throws.
			for(int i = 0; i <= text.Length; i++) {
				if(i == text.Length) {
					if(chr_com) {
						throw new Exception("Library.TipPopup - Control code incomplete {Unexpected end of text}");
					} else {
						DisplayText(g, show, word, ref t_size, ref t_pos, d_color, d_shadow, f_name, f_size, f_bold, f_under, f_italic, scale);

						word = string.Empty;
					}
				} else {
					char c = text[i];
					// '_' is dropped and the next character is taken literally, even '~', ',' or
					// '_'. For example, "a_~b" displays "a~b".
					if(!chr_escape && c == '_') {
						chr_escape = true;
					} else {
						if(chr_com) {
							if(!chr_escape && c == '~') {
								parms.Add(com);

								com = string.Empty;

								// Code names are trimmed and case-insensitive, so "~ crlf~" acts
								// as CRLF.
								string code = ((string) parms[0]).Trim().ToUpper();
								switch(code) {
									case "SCALE":
										TestCount(parms, 1);

										scale = GetSingle(parms, 1);

										break;
									case "FONT":
										TestCount(parms, 5);

										f_name = ((string) parms[1]).Trim();
										f_size = GetInt32(parms, 2);
										f_bold = GetBoolean(parms, 3);
										f_under = GetBoolean(parms, 4);
										f_italic = GetBoolean(parms, 5);

										break;
									case "XTAB":
										TestCount(parms, 1);

										int x_tab = GetInt32(parms, 1);
										// XTAB sets an absolute scaled offset from the left
										// margin. x_tab 50 at scale 1.5 gives X = 4+75 = 79.
										t_pos.X = p_indent + (int) (x_tab * scale);

										break;
									case "YTAB":
										TestCount(parms, 1);

										int y_tab = GetInt32(parms, 1);
										// A negative value positions relative to the bottom of the
										// content laid out so far: t_size.Height minus p_indent,
										// then |y_tab|-1 scaled pixels lower. With height 60,
										// y_tab -11 and scale 1, Y = 56+10 = 66. A non-negative
										// value is absolute from the top margin.
										if(y_tab < 0) {
											if(t_size.Height == 0) {
												t_pos.Y = p_indent;
											} else {
												t_pos.Y = t_size.Height - p_indent;
											}

											t_pos.Y += (int) ((Math.Abs(y_tab) - 1) * scale);
										} else {
											t_pos.Y = p_indent + (int) (y_tab * scale);
										}

										break;
									case "COLOR":
										TestCount(parms, 4);

										// Colour values (red, green, blue, alpha) are clamped to
										// 0..255.
										r = Math.Min(255, Math.Max(0, GetInt32(parms, 1)));
										gg= Math.Min(255, Math.Max(0, GetInt32(parms, 2)));
										b = Math.Min(255, Math.Max(0, GetInt32(parms, 3)));
										a = Math.Min(255, Math.Max(0, GetInt32(parms, 4)));

										d_color = Color.FromArgb(a, r, gg, b);

										break;
									case "SHADOW":
										TestCount(parms, 1);

										d_shadow = GetBoolean(parms, 1);

										break;
									case "CRLF":
										TestCount(parms, 0);

										t_pos.X = p_indent;
										// The line advance is 120% of the current scaled font size
										// using integer math, so 12 px at scale 1 advances by 14.
										// It does not use the tallest item on the line.
										t_pos.Y += ((int) (f_size * scale) * 120) / 100;

										break;
									case "LINK":
										TestCount(parms, 2);

										// The link text is drawn underlined in HotTrack colour
										// with no bold, italic or shadow. Its rectangle, taken
										// from the start position and the measured size, is stored
										// together with the target.
										string link_text = ((string) parms[1]).Trim();
										string link_target = ((string) parms[2]).Trim();

										int link_x = t_pos.X;
										int link_y = t_pos.Y;
										
										Color link_color = Color.FromKnownColor(KnownColor.HotTrack);

										Size link_size = DisplayText(g, show, link_text, ref t_size, ref t_pos, link_color, false, f_name, f_size, false, true, false, scale);
										
										LinkItem li = new LinkItem(new Rectangle(link_x, link_y, link_size.Width, link_size.Height), link_target);
										
										link_list.Add(li);
										
										break;
									case "IMAGEDATA":
										// The width and height set the new bitmap's size, and
										// Imaging.BitsFromBase64 is given that bitmap and the data
										// string.
										TestCount(parms, 3);
										
										int image_width = GetInt32(parms, 1);
										int image_height = GetInt32(parms, 2);
										
										string image_data = ((string) parms[3]).Trim();
										
										Bitmap data_bitmap = new Bitmap(image_width, image_height);
										try {
											Imaging.BitsFromBase64(data_bitmap, image_data);

											DisplayImage(g, show, data_bitmap, ref t_size, ref t_pos, d_shadow, scale);
										} finally {
											data_bitmap.Dispose();
										}
									
										break;
									case "IMAGE":
										TestCount(parms, 1);

										// The file is loaded again on every pass, so it is read
										// both when measuring and on each repaint.
										string image_path = ((string) parms[1]).Trim();
										
										Bitmap file_bitmap = new Bitmap(image_path);

										DisplayImage(g, show, file_bitmap, ref t_size, ref t_pos, d_shadow, scale);

										file_bitmap.Dispose();

										break;

									// = = =

									case "BOOKMARK":

										// BOOKMARK accepts any number of parameters and does not
										// affect layout.
										break;

									// = = =

									default:
										// Any other code name throws, both during measuring and
										// during painting.
										throw new Exception("Library.TipPopup - Unknown control code \""+ ((string) parms[0]).Trim()+ "\"");
								}

								// After a code executes, its parameters are cleared and the parser
								// returns to text mode.
								parms.Clear();

								chr_com = false;
							} else if(!chr_escape && c == ',') {
								parms.Add(com);

								com = string.Empty;
							} else {
								com += c;
							}
						} else {
							if(!chr_escape && c == '~') {
								DisplayText(g, show, word, ref t_size, ref t_pos, d_color, d_shadow, f_name, f_size, f_bold, f_under, f_italic, scale);

								word = string.Empty;

								chr_com = true;
							} else {
								word += c;
							}
						}

						// Any character except the escaping '_' consumes the escape.
						chr_escape = false;
					}
				}
			}

			return t_size;
		}

		/// <summary>
		/// Builds a pixel-sized font from the style flags and measures the word. When show is set,
		/// it draws the word, preceded by a translucent black offset copy if d_shadow is set. It
		/// then grows t_size to cover the word plus the margin and advances X. Y never changes
		/// here, so new lines come only from CRLF or YTAB. An empty word returns Size.Empty and
		/// changes nothing.
		/// </summary>
		private Size DisplayText(Graphics g, bool show, string word, ref Size  t_size, ref Point t_pos, Color d_color, bool d_shadow, string f_name, int f_size, bool f_bold, bool f_under, bool f_italic, float scale) {
			Size sz = Size.Empty;

			if(word.Length > 0) {
				FontStyle f_style = FontStyle.Regular;
				if(f_bold) {
					f_style |= FontStyle.Bold;
				}
				if(f_under) {
					f_style |= FontStyle.Underline;
				}
				if(f_italic) {
					f_style |= FontStyle.Italic;
				}

				// A size of 12 at scale 1.5 gives an 18 px font.
				Font f = new Font(f_name, f_size*scale, f_style, GraphicsUnit.Pixel, 0);

				sz = g.MeasureString(word, f).ToSize();

				if(show) {
					if(d_shadow) {
						// The shadow offset is 5% of the scaled size, but at least 1 px: 18 px
						// gives 1 and 40 px gives 2.
						int sh = Math.Max(1, (int) (f_size * scale * 0.05f));

						Brush sb = new SolidBrush(Color.FromArgb(64, Color.Black));
						g.DrawString(word, f, sb, t_pos.X + sh, t_pos.Y + sh);
						sb.Dispose();
					}

					Brush b = new SolidBrush(d_color);
					g.DrawString(word, f, b, t_pos.X, t_pos.Y);
					b.Dispose();
				}

				f.Dispose();
				
				// With X=4, a width of 50 and an indent of 4, the content width becomes at least
				// 58.
				t_size.Width  = Math.Max(t_size.Width,  t_pos.X+ sz.Width + p_indent);
				t_size.Height = Math.Max(t_size.Height, t_pos.Y+ sz.Height+ p_indent);

				t_pos.X += sz.Width;
			}

			return sz;
		}

		/// <summary>
		/// Follows the same layout rules as DisplayText but for a bitmap. The size is scaled and
		/// truncated to ints, the shadow is a fixed 4 px offset rectangle, and the whole source
		/// image is stretched into the scaled rectangle.
		/// </summary>
		private Size DisplayImage(Graphics g, bool show, Bitmap b, ref Size t_size, ref Point t_pos, bool d_shadow, float scale) {
			Size image_size = new Size((int) (b.Width*scale), (int) (b.Height*scale));
			
			if(show) {
				Rectangle r = new Rectangle(t_pos, image_size);

				if(d_shadow) {
					int sh = 4;
					
					Rectangle rr = new Rectangle(r.X, r.Y, r.Width, r.Height);
					rr.Offset(sh, sh);

					Brush brSh = new SolidBrush(Color.FromArgb(64, Color.Black));
				
					g.FillRectangle(brSh, rr);

					brSh.Dispose();
				}
					
				g.DrawImage(b, r, 0, 0, b.Width, b.Height, GraphicsUnit.Pixel);
			}

			t_size.Width  = Math.Max(t_size.Width,  t_pos.X + image_size.Width + p_indent);
			t_size.Height = Math.Max(t_size.Height, t_pos.Y + image_size.Height + p_indent);

			t_pos.X += image_size.Width;

			return image_size;
		}

		/// <summary>
		/// Raised from Info_MouseDown with the target string of the clicked link.
		/// </summary>
		public event EventTipPopupLinkClick LinkClick;

		/// <summary>
		/// Only the front task is processed. A negative Wait counts up by one per tick until 0.
		/// DISPON and DISPOFF then complete at once. Fade tasks instead reuse Wait as a step index
		/// from 0 to 5, advancing one step per tick and removing themselves at step 5.
		/// </summary>
		private void Tick(object sender, EventArgs e) {
			if(TaskStack.Count == 0) {
				return;
			}

			TaskItem i = (TaskItem) TaskStack[0];

			// TaskItem is a class, so incrementing i.Wait changes the queued object and the count
			// carries over to the next tick.
			if(i.Wait < 0) {
				i.Wait++;

				return;
			}

			switch(i.Task) {
				case (int) TaskType.TASK_DISPON:
					the_state = true;
					TheShadow.Opacity = 0.0;
					TheInfo.Opacity = 0.0;
					TheShadow.DisplayOn();
					TheInfo.DisplayOn();
					TheInfo.Opacity = 1.0;
					TheInfo.AllowTransparency = false;
					TheShadow.Opacity = 0.25;
					StackPull();
					break;
				case (int) TaskType.TASK_DISPOFF:
					TheShadow.Opacity = 0.0;
					TheInfo.Opacity = 0.0;
					TheShadow.DisplayOff();
					TheInfo.DisplayOff();

					the_state = false;
					StackPull();
					break;

				// The windows appear fully transparent, then the info opacity rises by 0.2 per
				// tick. The shadow stays invisible until the final step.
				case (int) TaskType.TASK_FADE_IN:
					switch(i.Wait) {
						case 0:
							the_state = true;
							TheShadow.Opacity = 0.0;
							TheInfo.Opacity = 0.0;
							TheShadow.DisplayOn();
							TheInfo.DisplayOn();
							i.Wait++;
							break;
						case 1:
							TheInfo.Opacity = 0.2;
							i.Wait++;
							break;
						case 2:
							TheInfo.Opacity = 0.4;
							i.Wait++;
							break;
						case 3:
							TheInfo.Opacity = 0.6;
							i.Wait++;
							break;
						case 4:
							TheInfo.Opacity = 0.8;
							i.Wait++;
							break;
						case 5:
							TheInfo.Opacity = 1.0;
							TheInfo.AllowTransparency = false;
							TheShadow.Opacity = 0.25;
							StackPull();
							break;
					}

					break;
				// The shadow vanishes at once while the info window steps down. Both windows are
				// destroyed only at step 5.
				case (int) TaskType.TASK_FADE_OUT:
					switch(i.Wait) {
						case 0:
							TheShadow.Opacity = 0.0;
							TheInfo.Opacity = 0.8;
							i.Wait++;
							break;
						case 1:
							TheInfo.Opacity = 0.6;
							i.Wait++;
							break;
						case 2:
							TheInfo.Opacity = 0.4;
							i.Wait++;
							break;
						case 3:
							TheInfo.Opacity = 0.2;
							i.Wait++;
							break;
						case 4:
							TheInfo.Opacity = 0.0;
							i.Wait++;
							break;
						case 5:
							TheShadow.DisplayOff();
							TheInfo.DisplayOff();

							the_state = false;
							StackPull();
							break;
					}

					break;
			}
		}

		/// <summary>
		/// The solid black fill becomes a soft shadow only through the window's 0.25 opacity.
		/// </summary>
		private void Paint_Shadow(object sender, PaintEventArgs e) {
			TipForm f = (TipForm) sender;

			int x = f.ClientSize.Width;
			int y = f.ClientSize.Height;

			Brush b = new SolidBrush(Color.Black);

			e.Graphics.FillRectangle(b, 0, 0, x, y);

			b.Dispose();
		}

		/// <summary>
		/// Everything is composed in an off-screen bitmap and copied in one DrawImage, and
		/// TipForm's empty OnPaintBackground means nothing clears the window first. Order matters:
		/// background fill, then the edge, then the drawing pass of MakeDisplay, which also
		/// refreshes link_list.
		/// </summary>
		private void Paint_Info(object sender, PaintEventArgs e) {
			TipForm f = (TipForm) sender;

			int x = f.ClientSize.Width;
			int y = f.ClientSize.Height;

			Bitmap b = new Bitmap(x, y);

			Graphics g = Graphics.FromImage(b);

			Brush brBack = new SolidBrush(c_back);
			g.FillRectangle(brBack, 0, 0, x, y);
			brBack.Dispose();

			g.SmoothingMode     = SmoothingMode.AntiAlias;
			g.InterpolationMode = InterpolationMode.HighQualityBilinear;
			g.TextRenderingHint = TextRenderingHint.AntiAlias;

			Effects.Make3dEdge(g, new Rectangle(0, 0, x, y));

			MakeDisplay(g, true, the_text);

			g.Dispose();

			e.Graphics.DrawImage(b, 0, 0);

			b.Dispose();
		}

		/// <summary>
		/// The popup never becomes active, so the owner form is activated instead. A click inside a
		/// link rectangle raises LinkClick.
		/// </summary>
		private void Info_MouseDown(object sender, MouseEventArgs e) {
			TipForm f = (TipForm) sender;

			if(f.Owner != null) {
				f.Owner.Activate();
			}

			int i = LinkTest(e.X, e.Y);

			if(i != -1) {
				f.Cursor = Cursors.Hand;

				if(LinkClick != null) {
					LinkClick(((LinkItem) link_list[i]).link);
				}
			} else {
				f.Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Shows the hand cursor only over the link rectangles from the last layout pass.
		/// </summary>
		private void Info_MouseMove(object sender, MouseEventArgs e) {
			TipForm f = (TipForm) sender;

			int i = LinkTest(e.X, e.Y);

			if(i != -1) {
				f.Cursor = Cursors.Hand;
			} else {
				f.Cursor = Cursors.Default;
			}
		}

		private void Info_MouseLeave(object sender, EventArgs e) {
			TipForm f = (TipForm) sender;

			f.Cursor = Cursors.Default;
		}

		//////////////////////////////////////////////////////////////////////

		private enum TaskType {
			TASK_DISPON = 1,
			TASK_DISPOFF = 2,
			TASK_FADE_IN = 3,
			TASK_FADE_OUT = 4
		}

		/// <summary>
		/// Wait is stored negated so that Tick can count it up to 0. From 0, fade tasks use it as
		/// their step counter.
		/// </summary>
		protected class TaskItem {
			public TaskItem() {
				Wait = 0;
				Task = 0;
			}

			public TaskItem(int the_wait, int the_task) {
				Wait = the_wait * -1;
				Task = the_task;
			}

			public int Wait;
			public int Task;
		}

		//////////////////////////////////////////////////////////////////////

		/// <summary>@en
		/// Base for the Tip Popup
		/// </summary>
		protected class TipForm : Form {
			/// <summary>
			/// WS_EX_NOACTIVATE stops the window from becoming active. SW_SHOWNOACTIVATE shows it
			/// without activating it.
			/// </summary>
			private const int WS_EX_NOACTIVATE = 0x08000000;
			private const int SW_SHOWNOACTIVATE = 4;

			public TipForm() {
				the_state = false;
				
				d_pos = new Point(0, 0);
				d_size = new Size(0, 0);

				Name = "TipForm";

				ShowInTaskbar = false;

				ControlBox = false;
				MaximizeBox = false;
				MinimizeBox = false;

				FormBorderStyle = FormBorderStyle.None;

				StartPosition = FormStartPosition.Manual;

				Opacity = 0.0;
			}

			////////////////////////////////////////

			protected override CreateParams CreateParams {
				// The position and size set by Area take effect when the handle is created.
				get {
					CreateParams p = base.CreateParams;
					p.ExStyle |= WS_EX_NOACTIVATE;

					p.X = d_pos.X;
					p.Y = d_pos.Y;
					p.Width = d_size.Width;
					p.Height = d_size.Height;

					return p;
				}
			}

			////////////////////////////////////////

			~TipForm() {
				if(!InvokeRequired) {
					DisplayOff();
				}
			}

			////////////////////////////////////////

			public void Area(int x_pos, int y_pos, int x_size, int y_size) {
				// These values are only stored. A visible window does not move until the next
				// DisplayOn.
				d_pos.X = x_pos;
				d_pos.Y = y_pos;
				d_size.Width = x_size;
				d_size.Height = y_size;
			}

			////////////////////////////////////////

			public void DisplayOn() {
				// The existing handle is destroyed first so the window is recreated with the
				// current CreateParams.
				DisplayOff();

				this.CreateHandle();

				WinAPI.ShowWindow(this.Handle, SW_SHOWNOACTIVATE);
				WinAPI.MoveWindow(this.Handle, d_pos.X, d_pos.Y, d_size.Width, d_size.Height, false);

				the_state = true;
			}

			////////////////////////////////////////

			public void DisplayOff() {
				// the_state prevents destroying the handle twice, so calling this on a window that
				// was never shown does nothing.
				if(the_state) {
					the_state = false;

					this.DestroyHandle();
				}
			}

			////////////////////////////////////////

			protected override void OnPaintBackground(PaintEventArgs pevent) { }

			////////////////////////////////////////

			private bool the_state;

			private Point d_pos;
			private Size d_size;
		}

		//////////////////////////////////////////////////////////////////////

		protected class LinkItem {
			public LinkItem() {
				area = Rectangle.Empty;
				link = string.Empty;
			}

			public LinkItem(Rectangle area, string link) {
				this.area = area;
				this.link = link;
			}

			/// <summary>
			/// area is in info-window client coordinates, and link is the target passed to
			/// LinkClick.
			/// </summary>
			public Rectangle area;
			public string link;
		}

////////////////////////////////////////////////////////////////////////////////
		
		private bool the_state;
		private string the_text;
		private ArrayList link_list;

		private TipForm TheShadow;
		private TipForm TheInfo;
		private Timer TheTimer;

		private int p_indent;
		private int p_shadow;

		private Color c_back;

		/// <summary>
		/// Used as a FIFO queue: tasks are added at the end and removed from index 0.
		/// </summary>
		private ArrayList TaskStack;
	}
}
