/*
 * Draws and edits the byte array held in the base editor's Object as a hex dump, with an offset
 * column, sixteen hex cells per row and a character column, scrolled by whole rows. Pressing the
 * mouse on a byte selects it and allows editing. Dragging extends the selection and turns editing
 * off. Typed keys overwrite the selected byte and move on. Painting and hit testing share one
 * layout: rows are 15 pixels high from y 5, hex cells are 20 pixels wide from x 70, characters are
 * 8 pixels wide from x 410, and dividers sit at x 65 and 400.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace HexILEditor.Controls
{
	public class HexEditor : BaseEditor
	{
		private enum EditMode
		{
			Hex, Char, None
		}
		
		/// <summary>
		/// Byte indexes, where -1 means no selection; selEnd can be below selStart after a backward
		/// drag.
		/// </summary>
		private int selStart = -1;
		private int selEnd = -1;
		private VScrollBar vs;
		
		private EditMode mode = EditMode.Hex;
		/// <summary>
		/// canEdit is true only while the selection is a single clicked byte; isLeft tells which
		/// hex digit of that byte the next key replaces.
		/// </summary>
		private bool canEdit = false;
		private bool isLeft = false;
		private bool mouseDown = false;
		
		public HexEditor()
		{

			this.AutoScroll = false;
			this.Controls.Add(vs = new VScrollBar());
			vs.Dock = DockStyle.Right;
			vs.Scroll += new ScrollEventHandler(Scrolling);
			this.DoubleBuffered = true;
			this.Font = new Font(FontFamily.GenericMonospace, 8f);
			
			this.SetStyle(ControlStyles.Selectable, true);
			
			// Context Menu
			this.ContextMenuStrip = new ContextMenuStrip();
			var cms_copy = new ToolStripMenuItem("Copy");
			cms_copy.Click += new EventHandler(Copy);
			this.ContextMenuStrip.Items.Add(cms_copy);
		}
		
		private void Scrolling(object sender, ScrollEventArgs e)
		{
			this.Refresh();
		}
		
		protected override void RefreshData()
		{
			selStart = -1;
			selEnd = -1;
			
			vs.Value = 0;
			vs.Minimum = 0;
			// Each scroll step is one 16-byte row; for a 100-byte array Maximum is 100/16 + 8 =
			// 14.
			vs.Maximum = (this.Object as byte[]).Length / 16 + 8;
			
			this.Refresh();
		}
		
		protected override void OnPaint(PaintEventArgs e)
		{
			if (Object != null) {
				var array = Object as byte[];
				// Number of whole 15-pixel rows that fit in the control's height.
				int ctCount = this.Height / 15;
				
				//Draw Background Color
				e.Graphics.Clear(Color.Black);
				
				//////////DrawMainWindow/////////
				int offset = vs.Value * 16;
				
				//1.Left Legend
				for (int i=0; i<ctCount; i++) {
					if (offset + i*16 < array.Length) {
						e.Graphics.DrawString((offset + i * 16).ToString("x8").ToUpper(),Font, Brushes.White, new PointF(5f, 5 + i * 15));
					}
				}
				e.Graphics.DrawLine(Pens.White, new Point(65, 0), new Point(65, this.Height - 1));
				
				
				//2.center
				for (int i=0; i<16; i++) {
					for (int j=0; j<ctCount; j++) {
						if (offset + i + j*16 < array.Length) {
							
							if ((offset + i + j * 16) >= selStart && (offset + i + j * 16) <= selEnd) {
								// While a hex byte is editable, only the half cell of the digit to
								// be typed is shaded; otherwise the whole cell is shaded.
								if (canEdit && mode != EditMode.Char && isLeft) {
									e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(70 + i * 20 - 1, 5 + j * 15, 10f, 15f));
								}
								else if (canEdit && mode != EditMode.Char) {
									e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(70 + i * 20 + 8, 5 + j * 15, 10f, 15f));
								}
								else {
									e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(70 + i * 20 - 2, 5 + j * 15, 20f, 15f));
								}
							}
							e.Graphics.DrawString(array[offset + i + j * 16].ToString("x2").ToUpper(),Font, Brushes.White, new PointF(70 + i * 20, 5 + j * 15));
						}
					}
				}
				e.Graphics.DrawLine(Pens.White, new Point(400, 0), new Point(400, this.Height - 1));
				
				//3.right window
				for (int i=0; i<16; i++) {
					for (int j=0; j<ctCount; j++) {
						
						if (offset + i + j * 16 < array.Length) {
							if ((offset + i + j * 16) >= selStart && (offset + i + j * 16) <= selEnd) {
								e.Graphics.FillRectangle(Brushes.DimGray, new RectangleF(410 + i * 8 + 2, 5 + j * 15, 8f, 15f));
							}
							// Bytes up to and including 32 are shown as a dot.
							if (array[offset + i + j * 16] > 32) {
								e.Graphics.DrawString(((char) array[offset + i + j * 16]) + "", Font, Brushes.White, new PointF(410 + i * 8, 5 + j * 15));
							}
							else {
								e.Graphics.DrawString(".", Font, Brushes.White, new PointF(410 + i * 8, 5 + j * 15));
							}
						}
					}
				}
			}
		}
		
		private int ResolveIdx(Point pt)
		{
			// Example: a click at (115, 35) gives column (115-70)/20 = 2 and row (35-5)/15 = 2, so
			// the index is vs.Value*16 + 34. Points at or left of x 65 give -1.
			if (pt.X > 400) {
				int x = (pt.X - 410) / 8;
				int y = (pt.Y - 5) / 15;
				return vs.Value * 16 + y * 16 + x;
			}
			else if (pt.X > 65) {
				int x = (pt.X - 70) / 20;
				int y = (pt.Y - 5) / 15;
				return vs.Value * 16 + y * 16 + x;
			}
			
			return -1;
		}
		
		private bool IsLeft(Point pt)
		{
			if (pt.X > 475) {
				// Tells whether the point lies in the first half of its cell: at x 75 the fraction
				// (75-70)/20 = 0.25 is under 0.5, so it is the left digit, and at x 85 the
				// fraction is 0.75, so it is the right digit.
				return Math.Abs(Math.Truncate((pt.X - 410) / 8.0) - ((pt.X - 410) / 8.0)) < 0.5;
			}
			return Math.Abs(Math.Truncate((pt.X - 70) / 20.0) - ((pt.X - 70) / 20.0)) < 0.5;
		}
		
		protected override void OnMouseDown(MouseEventArgs e)
		{
			this.Focus();
			if (e.Button != MouseButtons.Left) return;
			
			if (ResolveIdx(e.Location) != -1) {
				mouseDown = true;
				selStart = ResolveIdx(e.Location);
				selEnd = ResolveIdx(e.Location);
				mode = e.X > 400 ? EditMode.Char : EditMode.Hex;
				canEdit = true;
				if (mode == EditMode.Hex)
					isLeft = IsLeft(e.Location);
				
				this.Refresh();
			}
		}
		
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (mouseDown) {
				mouseDown = false;
				if (ResolveIdx(e.Location) != -1)
					selEnd = ResolveIdx(e.Location);
				
				this.Refresh();
			}
		}
		
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (mouseDown) {
				// Moving onto a different byte turns the selection into a range, which can no
				// longer be typed into.
				if (ResolveIdx(e.Location) != selEnd) {
					canEdit = false;
				}
				if (ResolveIdx(e.Location) != -1) {
					selEnd = ResolveIdx(e.Location);
				}
				
				this.Refresh();
			}
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (!canEdit || selStart == -1 || selStart >= (this.Object as byte[]).Length) return;
			
			// Example: byte 3A with isLeft set and key 'f' becomes FA, and the cursor moves to the
			// right digit; a following 'b' makes FB and steps to the next byte's left digit,
			// except at the last byte, where the cursor stays.
			if (mode == EditMode.Hex && "1234567890abcdefABCDEF".Contains(e.KeyChar)) {
				var str = (this.Object as byte[])[selStart].ToString("x2");
				var chs = str.ToCharArray();
				if (isLeft) {
					chs[0] = e.KeyChar;
				} else { chs[1] = e.KeyChar; }
				(this.Object as byte[])[selStart] = byte.Parse(new string(chs), System.Globalization.NumberStyles.HexNumber);
				if (isLeft) {
					isLeft = false;
				} else if (selStart != (this.Object as byte[]).Length - 1){
					selStart++; selEnd = selStart; isLeft = true;
				}
			}else if (mode == EditMode.Char) {
				(this.Object as byte[])[selStart] = (byte)e.KeyChar;
				if (selStart != (this.Object as byte[]).Length - 1){
					selStart++; selEnd = selStart;
				}
			}
			
			this.Refresh();
		}

		protected override void OnResize(EventArgs e)
		{
			// Width is held at 575 pixels, and re-docking the scroll bar makes it lay itself out
			// against the new size.
			this.Width = 575;
			vs.Dock = DockStyle.None;
			vs.Dock = DockStyle.Right;
			this.Refresh();
		}
		
		private void Copy(object sender, EventArgs e)
		{
			if (selStart != -1 && selEnd != -1) {
				var streamByte = this.Object as byte[];
				// A drag past the data copies only the bytes that the selection covers.
				int first = Math.Max(Math.Min(selStart, selEnd), 0);
				int last = Math.Min(Math.Max(selStart, selEnd), streamByte.Length - 1);
				if (first > last) return;
				byte[] selectedbytes = new byte[last - first + 1];
				Buffer.BlockCopy(streamByte, first, selectedbytes, 0, last - first + 1);
				StringBuilder stringBuilder = new StringBuilder();
				for (int i = 0; i < selectedbytes.Length; i++)
				{
					// Each byte is written as two upper-case hex digits followed by a line break
					// after every sixteenth byte, two spaces after every eighth, and one space
					// otherwise.
					stringBuilder.AppendFormat(selectedbytes[i].ToString("X2"));
					if (i != 0 && (i + 1) % 16 == 0)
						stringBuilder.Append("\r\n");
					else if (i != 0 && (i + 1) % 8 == 0)
						stringBuilder.Append("  ");
					else
						stringBuilder.Append(" ");
				}
				Clipboard.SetText(stringBuilder.ToString());
			}
		}
		
		public void OnGoto(int position)
		{
			var array = Object as byte[];
			if (position >= 0 && position < array.Length) {
				selStart = position;
				selEnd = position;
				// Scrolls so the row holding the position is at the top: position 37 gives
				// (37-5)/16 = 2.
				vs.Value = (position - (position % 16)) / 16;
				this.Refresh();
			}
			else 
				MessageBox.Show("Invaild position!");
		}
	}
}
