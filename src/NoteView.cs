/*
 * Shows one sticky note as a colored panel that lets the user recolor, delete, drag and resize it,
 * and reports each change back to the owning form. Color and text edits are written straight onto
 * the note object and committed at once, on every click and every keystroke. Dragging and resizing
 * change only the panel's location or size while the mouse moves, and the note is committed when
 * the button is released. A mouse press on the title bar or on the panel itself asks the owner to
 * raise the note.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrinciplesBeforePersonalities
{
    /// <summary>
    /// One sticky note: colored panel, drag handle, text area, resize grip, close.
    /// </summary>
    public class NoteView : Panel
    {
        /// <summary>
        /// The note model; the handlers below write its color and text fields directly before each
        /// commit.
        /// </summary>
        private readonly StickyNote note;
        private readonly ReaderForm owner;
        private readonly TextBox body;
        /// <summary>
        /// Drag state: the screen position of the mouse and the panel location at the press, so
        /// each move is an offset from the start and never accumulates drift.
        /// </summary>
        private bool dragging;
        private Point dragStart;
        private Point origin;
        private bool resizing;
        private Point resizeStart;
        private Size sizeOrigin;

        public NoteView(StickyNote note, ReaderForm owner)
        {
            this.note = note;
            this.owner = owner;
            Width = (int)note.width;
            Height = (int)note.height;
            BackColor = Pens.Note(note.color);
            BorderStyle = BorderStyle.FixedSingle;

            Panel bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 24,
                BackColor = Pens.Note(note.color),
                Cursor = Cursors.SizeAll
            };
            FlowLayoutPanel dots = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, Width = 150, Height = 24,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                BackColor = bar.BackColor
            };
            foreach (string colorName in Pens.Names)
            {
                Button dot = new Button
                {
                    Width = 12, Height = 12, Margin = new Padding(2, 6, 0, 0),
                    FlatStyle = FlatStyle.Flat, BackColor = Pens.Ink(colorName)
                };
                dot.FlatAppearance.BorderSize = 0;
                // The handler captures this iteration's colorName (each foreach pass gets its own
                // variable in C# 5 and later), so each dot applies its own color.
                dot.Click += delegate
                {
                    note.color = colorName;
                    BackColor = Pens.Note(colorName);
                    bar.BackColor = BackColor;
                    body.BackColor = BackColor;
                    owner.CommitNote(note);
                };
                dots.Controls.Add(dot);
            }
            Button close = new Button
            {
                Text = "x", Width = 18, Height = 18, Margin = new Padding(4, 3, 0, 0),
                FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(80, 60, 20),
                BackColor = bar.BackColor
            };
            close.FlatAppearance.BorderSize = 0;
            close.Click += delegate { owner.DeleteNote(note); };
            dots.Controls.Add(close);
            bar.Controls.Add(dots);
            bar.MouseDown += BarDown;
            bar.MouseMove += BarMove;
            bar.MouseUp += BarUp;

            body = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, BorderStyle = BorderStyle.None,
                BackColor = Pens.Note(note.color), ForeColor = Color.FromArgb(46, 36, 20),
                Font = new Font("Segoe UI", 10F), Text = note.text ?? "",
                ScrollBars = ScrollBars.Vertical
            };
            // Commits on every change, so each typed character triggers a CommitNote call.
            body.TextChanged += delegate
            {
                note.text = body.Text;
                owner.CommitNote(note);
            };

            Label grip = new Label
            {
                Text = "/", Dock = DockStyle.Bottom, Height = 14,
                TextAlign = ContentAlignment.MiddleRight, Cursor = Cursors.SizeNWSE,
                ForeColor = Color.FromArgb(120, 90, 30), BackColor = Pens.Note(note.color)
            };
            grip.MouseDown += GripDown;
            grip.MouseMove += GripMove;
            grip.MouseUp += delegate
            {
                resizing = false;
                owner.CommitNote(note);
            };

            // Docking runs from the last-added control to the first, so bar and grip claim their
            // edges before the Fill body takes the remaining space.
            Controls.Add(body);
            Controls.Add(grip);
            Controls.Add(bar);
            MouseDown += delegate { owner.RaiseNote(note); };
        }

        private void BarDown(object sender, MouseEventArgs e)
        {
            dragging = true;
            // Screen coordinates are used because e.Location is relative to the bar, which moves
            // with the panel during the drag.
            dragStart = Control.MousePosition;
            origin = Location;
            owner.RaiseNote(note);
        }

        private void BarMove(object sender, MouseEventArgs e)
        {
            if (!dragging) return;
            Point m = Control.MousePosition;
            // Example: a press at (500,300) with origin (40,60), then a move to (530,290), gives
            // Left 70 and Top 50.
            Left = origin.X + (m.X - dragStart.X);
            Top = origin.Y + (m.Y - dragStart.Y);
        }

        private void BarUp(object sender, MouseEventArgs e)
        {
            dragging = false;
            owner.CommitNote(note);
        }

        private void GripDown(object sender, MouseEventArgs e)
        {
            resizing = true;
            resizeStart = Control.MousePosition;
            sizeOrigin = Size;
        }

        private void GripMove(object sender, MouseEventArgs e)
        {
            if (!resizing) return;
            Point m = Control.MousePosition;
            // Clamps width to 160–420 and height to 120–480; for example, a start width of 200
            // dragged +300 gives 500, which becomes 420.
            Width = Math.Max(160, Math.Min(420, sizeOrigin.Width + (m.X - resizeStart.X)));
            Height = Math.Max(120, Math.Min(480, sizeOrigin.Height + (m.Y - resizeStart.Y)));
        }
    }
}
