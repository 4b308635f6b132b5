using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FillOnce {
	/// <summary>
	/// Layout for one page of the target: headers, sections and prose, one
	/// numbered line per field with its value, and a wrapping row of
	/// clickable actions.
	/// </summary>
	internal class Page : Control {
		public List<Line> Lines = new List<Line>( );
		public bool MaskSsn = true;
		public Field Suggested;
		public Field NextField;
		public event Action<Field, MouseButtons> FieldPressed;
		public event Action<string> ActionPressed;
		Font bold;
		Font small;
		Line hoverLine;
		Span hoverSpan;
		readonly VScrollBar bar = new VScrollBar( );
		int contentHeight;

		public Page( ) {
			// The page never takes focus, so clicking it leaves focus where it was.
			SetStyle(ControlStyles.Selectable, false);
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			TabStop = false;
			BackColor = Color.White;
			Font = new Font("Consolas", 11f);
			bar.Dock = DockStyle.Right;
			bar.TabStop = false;
			bar.ValueChanged += (s, e) => Invalidate( );
			Controls.Add(bar);
		}

		protected override void OnFontChanged(EventArgs e) {
			base.OnFontChanged(e);
			if (bold != null) bold.Dispose( );
			if (small != null) small.Dispose( );
			bold = new Font(Font, FontStyle.Bold);
			small = new Font(Font.FontFamily, Font.Size - 1.5f);
		}

		int LineHeight { get { return Font.Height + 4; } }
		int Pad { get { return 8; } }

		protected override void OnResize(EventArgs e) {
			base.OnResize(e);
			Relayout( );
		}

		/// <summary>Rebuilds every rectangle.</summary>
		public void Relayout( ) {
			// Fonts are built here if OnFontChanged has not yet run, because layout and painting
			// need bold.
			if (bold == null) OnFontChanged(EventArgs.Empty);
			int pad = Pad;
			int width = Width - bar.Width - pad * 2;
			using (var g = CreateGraphics( )) {
				int y = pad;
				foreach (var line in Lines) {
					int h = LineHeight;
					if (line.Kind == "actions") {
						int x = pad, row = y, leap = (int)(Font.Size * 2f);
						foreach (var span in line.Spans) {
							var size = TextRenderer.MeasureText(g, span.Text, Font, Size.Empty, TextFormatFlags.NoPadding);
							// A link wraps only when it is not first on its row. A link wider than
							// the whole row therefore sits alone on its own row instead of being
							// pushed down again.
							if (x > pad && x + size.Width > pad + width) { x = pad; row += LineHeight; }
							span.Bounds = new Rectangle(x, row, size.Width, LineHeight);
							x += size.Width + leap;
						}
						// The actions line grows to cover every wrapped row. Three rows give 3 ×
						// LineHeight.
						h = (row - y) + LineHeight;
					}
					line.Bounds = new Rectangle(pad, y, width, h);
					y += h;
				}
				contentHeight = y + pad;
			}
			bar.Maximum = Math.Max(0, contentHeight);
			bar.LargeChange = Math.Max(1, Height);
			bar.SmallChange = LineHeight;
			bar.Visible = contentHeight > Height;
			// The value is reset when the bar hides, so the page starts at the top if the bar
			// reappears.
			if (!bar.Visible) bar.Value = 0;
			Invalidate( );
		}

		int Offset { get { return bar.Visible ? bar.Value : 0; } }

		protected override void OnMouseWheel(MouseEventArgs e) {
			base.OnMouseWheel(e);
			if (!bar.Visible) return;
			int v = bar.Value - Math.Sign(e.Delta) * LineHeight * 3;
			// The scroll bar's highest reachable value is Maximum - LargeChange + 1, so the wheel
			// is clamped to that. For example, content of 1000 px in a 400 px view stops at 601,
			// the same limit as dragging the thumb.
			bar.Value = Math.Max(0, Math.Min(bar.Maximum - bar.LargeChange + 1, v));
		}

		Line LineAt(Point p, out Span span) {
			span = null;
			// Line and span bounds are stored in content coordinates, so the mouse point is
			// shifted by the scroll offset before hit-testing.
			var q = new Point(p.X, p.Y + Offset);
			foreach (var line in Lines) {
				if (!line.Bounds.Contains(q)) continue;
				if (line.Kind == "actions") {
					foreach (var s in line.Spans) {
						if (s.Bounds.Contains(q)) { span = s; return line; }
					}
					// A point inside the actions row but between links hits nothing, so no hand
					// cursor appears and no click is reported.
					return null;
				}
				// Only field lines and action links react to the mouse. Headers, sections and text
				// return null.
				return line.Kind == "field" ? line : null;
			}
			return null;
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			base.OnMouseMove(e);
			Span span;
			var line = LineAt(e.Location, out span);
			// The control repaints only when the hovered line or link actually changes.
			if (line != hoverLine || span != hoverSpan) {
				hoverLine = line; hoverSpan = span;
				Cursor = line != null ? Cursors.Hand : Cursors.Default;
				Invalidate( );
			}
		}

		protected override void OnMouseLeave(EventArgs e) {
			base.OnMouseLeave(e);
			hoverLine = null; hoverSpan = null;
			Invalidate( );
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			base.OnMouseUp(e);
			Span span;
			var line = LineAt(e.Location, out span);
			if (line == null) return;
			// Action links fire only on the left button. Field lines pass any button through to
			// FieldPressed.
			if (span != null) { if (e.Button == MouseButtons.Left && ActionPressed != null) ActionPressed(span.Action); return; }
			if (line.Field != null && FieldPressed != null) FieldPressed(line.Field, e.Button);
		}

		protected override void OnPaint(PaintEventArgs e) {
			var g = e.Graphics;
			g.Clear(BackColor);
			if (bold == null) OnFontChanged(EventArgs.Empty);
			// Drawing uses the same content coordinates as layout. The transform scrolls the whole
			// page at once.
			g.TranslateTransform(0, -Offset);
			var action = Color.FromArgb(6, 69, 173);
			var muted = Color.FromArgb(107, 114, 128);
			foreach (var line in Lines) {
				var r = line.Bounds;
				// Lines wholly outside the visible band are skipped, compared in content
				// coordinates.
				if (r.Bottom < Offset || r.Top > Offset + Height) continue;
				switch (line.Kind) {
				case "header":
					TextRenderer.DrawText(g, line.Text, bold, r, Color.Black, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
					break;
				case "section":
					TextRenderer.DrawText(g, line.Text, bold, r, Color.FromArgb(31, 42, 68), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
					break;
				case "text":
					TextRenderer.DrawText(g, line.Text, Font, r, muted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
					break;
				case "actions":
					foreach (var span in line.Spans) {
						bool hot = span == hoverSpan;
						using (var uline = new Font(Font, FontStyle.Underline)) {
							TextRenderer.DrawText(g, span.Text, uline, span.Bounds, hot ? Color.FromArgb(176, 58, 46) : action,
								TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
						}
					}
					break;
				case "field": {
					bool next = line.Field == NextField, suggested = line.Field == Suggested, hover = line == hoverLine;
					// The suggested highlight takes precedence over hover, and hover over next.
					if (suggested) using (var b = new SolidBrush(Color.FromArgb(255, 243, 209))) g.FillRectangle(b, r);
					// The border is drawn one pixel inside so its right and bottom edges are not
					// clipped.
					if (suggested) using (var pen = new Pen(Color.FromArgb(224, 161, 27))) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
					else if (hover) using (var b = new SolidBrush(Color.FromArgb(232, 238, 251))) g.FillRectangle(b, r);
					else if (next) using (var b = new SolidBrush(Color.FromArgb(243, 245, 249))) g.FillRectangle(b, r);
					int x = r.X;
					// A positive number is shown as is. An unnumbered line shows an arrow only
					// when it is the next field, and is blank otherwise.
					var num = line.Number > 0 ? line.Number.ToString( ) : next ? "▸" : " ";
					var nr = new Rectangle(x, r.Y, (int)(Font.Size * 2.2), r.Height);
					TextRenderer.DrawText(g, num, small, nr, line.Number > 0 ? muted : Color.FromArgb(224, 161, 27),
						TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
					x = nr.Right + 4;
					var lr = new Rectangle(x, r.Y, (int)(Font.Size * 16), r.Height);
					TextRenderer.DrawText(g, line.Field.Label, Font, lr, muted,
						TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
					x = lr.Right + 6;
					var vr = new Rectangle(x, r.Y, r.Right - x, r.Height);
					TextRenderer.DrawText(g, line.Field.Display(MaskSsn), Font, vr, Color.Black,
						TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
					break; }
				}
			}
		}
	}
}
