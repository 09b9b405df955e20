/*
 * Runs a Windows Forms book reader that shows one page at a time beside a chapter tree. Books come
 * from a library file next to the executable, plus any texts the user imported earlier.
 * Highlights, page ribbons, sticky notes, the pen color and the last reading place are stored in a
 * per-user state file, and Save rewrites that file after most changes. Tree clicks, page and
 * chapter buttons, page-number jumps, search and import all go through Open, which redraws the
 * page, the tree and the chapter buttons and then saves. A text selection is kept as a pending
 * range, so the color buttons and Erase can still act on it after focus leaves the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PrinciplesBeforePersonalities
{
    public class ReaderForm : Form
    {
        /// <summary>
        /// Navy and Panel color the dark frame around the page. Paper and Ink are the page
        /// background and its text, and Erase paints Paper back over a removed highlight.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(12, 18, 28);
        private static readonly Color Panel = Color.FromArgb(18, 26, 38);
        private static readonly Color Paper = Color.FromArgb(248, 243, 232);
        private static readonly Color Ink = Color.FromArgb(42, 34, 26);
        private static readonly Color Accent = Color.FromArgb(115, 220, 242);

        /// <summary>
        /// Read-only library of bundled books, found next to the executable.
        /// </summary>
        private readonly string libraryPath;
        /// <summary>
        /// Per-user state file under application data; Save rewrites it whole on each call.
        /// </summary>
        private readonly string statePath;
        /// <summary>
        /// The limit is raised because the serializer's default maximum string length could reject
        /// a large library file or a state file holding whole imported books.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// bundled holds only the books read from library.json, while books lists them first and
        /// then the imported ones. Save uses the bundled ids to tell the two apart.
        /// </summary>
        private List<Book> bundled = new List<Book>();
        private List<Book> books = new List<Book>();
        private SavedState state = new SavedState();

        /// <summary>
        /// Current color name. New ribbons and notes take this color, as well as new highlights.
        /// </summary>
        private string pen = "yellow";
        /// <summary>
        /// Last non-empty selection in the page, with -1 and 0 meaning none. pendingPage ties the
        /// range to a page id, so offsets taken on one page are never applied to another.
        /// </summary>
        private int pendingStart = -1;
        private int pendingLength = 0;
        private string pendingPage = null;
        /// <summary>
        /// NoteView controls for the open page, keyed by note id; MountNotes rebuilds this map
        /// whenever a page is shown.
        /// </summary>
        private readonly Dictionary<string, NoteView> noteViews = new Dictionary<string, NoteView>();
        // Fonts the tree and the page reuse on every rebuild instead of making new ones.
        private Font boldNodeFont;
        private readonly Font bodyFont = new Font("Georgia", 14f);
        private readonly Font headingFont = new Font("Georgia", 12f, FontStyle.Bold);

        private TreeView tree;
        private TextBox filterBox;
        private RichTextBox reader;
        private Panel pageHost;
        private Panel ribbonStrip;
        private TextBox pageBox;
        private TextBox searchBox;
        private Label whereLabel;
        private Label statusLabel;
        private Button prevChapter, nextChapter;
        /// <summary>
        /// suppressTree stops TreeAfterSelect from reopening a page while RebuildTree refills the
        /// tree. loadingPage stops ReaderSelectionChanged from treating the selections ShowPage
        /// makes as the reader's own.
        /// </summary>
        private bool suppressTree = false;
        private bool loadingPage = false;

        private Book currentBook = null;
        private Chapter currentChapter = null;
        private BookPage currentPage = null;
        /// <summary>
        /// Position of currentPage in the FlatPages list of the current book, used for page
        /// stepping and as the search starting point.
        /// </summary>
        private int currentIndex = 0;

        public ReaderForm()
        {
            // The order of the calls below matters. LoadState appends the user's books to the
            // bundled ones, so LoadLibrary must run first. BuildUi reads pen to mark the current
            // color dot, and RestorePlace needs the controls that BuildUi creates.
            libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "library.json");
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Principles Before Personalities");
            // Creating the folder up front lets Save write the state file on the first run; the
            // call does nothing if the folder already exists.
            Directory.CreateDirectory(dir);
            statePath = Path.Combine(dir, "library-state.json");

            Text = "Principles Before Personalities";
            BackColor = Navy;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(1180, 780);
            MinimumSize = new Size(900, 640);
            StartPosition = FormStartPosition.CenterScreen;

            LoadLibrary();
            LoadState();
            BuildUi();
            RestorePlace();
        }

        private void LoadLibrary()
        {
            // A missing library file yields an empty bundled list, and only imported books are
            // shown.
            if (!File.Exists(libraryPath)) { bundled = new List<Book>(); return; }
            var file = json.Deserialize<LibraryFile>(File.ReadAllText(libraryPath));
            bundled = file != null && file.books != null ? file.books : new List<Book>();
            // Null chapter, page and paragraph lists are replaced with empty ones, so the rest of
            // the form can count and iterate them without null checks.
            foreach (var book in bundled)
            {
                if (book.chapters == null) book.chapters = new List<Chapter>();
                foreach (var chapter in book.chapters)
                {
                    if (chapter.pages == null) chapter.pages = new List<BookPage>();
                    foreach (var page in chapter.pages)
                        if (page.paragraphs == null) page.paragraphs = new List<string>();
                }
            }
        }

        private void LoadState()
        {
            if (File.Exists(statePath))
            {
                // An unreadable or malformed state file is replaced by empty state, so reading
                // starts again from the first book.
                try { state = json.Deserialize<SavedState>(File.ReadAllText(statePath)) ?? new SavedState(); }
                catch { state = new SavedState(); }
            }
            if (state.highlights == null) state.highlights = new List<HighlightMark>();
            if (state.ribbons == null) state.ribbons = new List<PageRibbon>();
            if (state.notes == null) state.notes = new List<StickyNote>();
            if (state.userBooks == null) state.userBooks = new List<Book>();
            if (string.IsNullOrEmpty(state.pen)) state.pen = "yellow";
            pen = state.pen;
            // Bundled books come first, so the fallback in RestorePlace opens the first bundled
            // book when one exists.
            books = bundled.Concat(state.userBooks).ToList();
        }

        private void Save()
        {
            state.pen = pen;
            // Any book whose id matches no bundled id is stored as a user book. Imported books
            // therefore persist here, while bundled ones are read again from library.json at each
            // start.
            state.userBooks = books.Where(b => bundled.All(x => x.id != b.id)).ToList();
            // With nothing open, the last saved place is kept rather than cleared.
            state.place = currentPage == null || currentBook == null
                ? state.place
                : new ReadingPlace { bookId = currentBook.id, pageId = currentPage.id };
            File.WriteAllText(statePath, json.Serialize(state));
        }

        private void BuildUi()
        {
            // FixedPanel keeps the library column's width when the window is resized, so only the
            // reading side grows.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                SplitterWidth = 1,
                BackColor = Color.FromArgb(32, 40, 54),
                FixedPanel = FixedPanel.Panel1
            };
            split.Panel1.BackColor = Panel;
            split.Panel2.BackColor = Navy;
            Controls.Add(split);
            // The splitter position is set once the form is shown at its real size.
            Shown += (s, e) => split.SplitterDistance = 280;

            var header = new Label
            {
                Text = "Library", Dock = DockStyle.Top, Height = 36,
                Padding = new Padding(14, 10, 0, 0),
                ForeColor = Color.White, Font = new Font("Segoe UI", 11f, FontStyle.Bold)
            };
            filterBox = new TextBox
            {
                Dock = DockStyle.Top, Height = 28, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(28, 38, 54), ForeColor = Color.White
            };
            var filterWrap = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 4, 12, 8), BackColor = Panel };
            filterBox.Dock = DockStyle.Fill;
            filterWrap.Controls.Add(filterBox);
            // Each keystroke in the filter rebuilds the whole tree.
            filterBox.TextChanged += (s, e) => RebuildTree();

            tree = new TreeView
            {
                Dock = DockStyle.Fill, BackColor = Panel, ForeColor = Color.White,
                BorderStyle = BorderStyle.None, FullRowSelect = true, HideSelection = false,
                ShowLines = false, ItemHeight = 24, Font = new Font("Segoe UI", 10f)
            };
            tree.AfterSelect += TreeAfterSelect;
            // Made once from the tree's own font, and reused for book nodes and the current
            // chapter on every rebuild.
            boldNodeFont = new Font(tree.Font, FontStyle.Bold);

            var importButton = new Button
            {
                Text = "Import a text", Dock = DockStyle.Bottom, Height = 36,
                FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Panel,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0)
            };
            importButton.FlatAppearance.BorderSize = 0;
            importButton.Click += (s, e) => ImportText();

            // Docking is laid out from the last-added control back. The Fill tree, added first,
            // therefore takes whatever space the header, the filter and the import button leave.
            // Of the two Top controls, the one added later sits higher, so the header ends up
            // above the filter.
            split.Panel1.Controls.Add(tree);
            split.Panel1.Controls.Add(filterWrap);
            split.Panel1.Controls.Add(header);
            split.Panel1.Controls.Add(importButton);

            var ribbon = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 52, BackColor = Panel,
                Padding = new Padding(12, 10, 12, 8), WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight
            };
            whereLabel = new Label { AutoSize = false, Width = 280, Height = 32, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Georgia", 12f, FontStyle.Bold) };
            ribbon.Controls.Add(whereLabel);

            // One round button is made per color name. Tag carries the name, so ChooseColor can
            // pick the color buttons out of the toolbar's other controls. A two-pixel border marks
            // the current pen.
            foreach (var colorName in Pens.Names)
            {
                var dot = new Button
                {
                    Width = 22, Height = 22, Margin = new Padding(4, 6, 0, 0), FlatStyle = FlatStyle.Flat,
                    BackColor = Pens.Ink(colorName), Tag = colorName
                };
                dot.FlatAppearance.BorderColor = Color.White;
                dot.FlatAppearance.BorderSize = colorName == pen ? 2 : 0;
                dot.Click += (s, e) => ChooseColor(colorName, dot);
                new ToolTip().SetToolTip(dot, "Highlight the selection in " + colorName);
                ribbon.Controls.Add(dot);
            }

            ribbon.Controls.Add(ToolButton("Erase", "Erase the highlight on the selection", (s, e) => EraseSelection()));
            ribbon.Controls.Add(ToolButton("Mark", "Mark this page", (s, e) => ToggleRibbon()));
            var noteButton = ToolButton("Note", "Add a sticky note to this page", (s, e) => AddNote());
            noteButton.BackColor = Color.FromArgb(255, 236, 120); noteButton.ForeColor = Color.FromArgb(60, 45, 10);
            ribbon.Controls.Add(noteButton);

            searchBox = new TextBox { Width = 160, Height = 26, Margin = new Padding(12, 4, 0, 0), BackColor = Color.FromArgb(28, 38, 54), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            // Enter searches, and SuppressKeyPress keeps the key from also reaching the text box.
            searchBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { FindNext(); e.SuppressKeyPress = true; } };
            ribbon.Controls.Add(searchBox);

            // The padding leaves a margin around the paper. Notes are added to pageHost rather
            // than to the paper frame, so they sit over the page and can reach into that margin.
            pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Navy, Padding = new Padding(48, 24, 48, 24) };
            var pageFrame = new Panel { Dock = DockStyle.Fill, BackColor = Paper };
            // HideSelection is false so the selection stays visible while focus moves to a color
            // or tool button.
            reader = new RichTextBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Paper,
                ForeColor = Ink, Font = bodyFont, ReadOnly = true, HideSelection = false,
                DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical
            };
            reader.SelectionChanged += ReaderSelectionChanged;
            // The selection is also captured on mouse-up, because ReaderSelectionChanged ignores
            // changes while the page box is not focused.
            reader.MouseUp += (s, e) => RememberSelection();
            // Zero width hides the ribbon strip; ShowPage widens and colors it when the page has a
            // ribbon.
            ribbonStrip = new Panel { Dock = DockStyle.Right, Width = 0, BackColor = Pens.Ink("yellow") };
            pageFrame.Controls.Add(reader);
            pageFrame.Controls.Add(ribbonStrip);
            pageHost.Controls.Add(pageFrame);
            // Note positions are stored relative to the page size, so they are recomputed whenever
            // the host resizes.
            pageHost.Resize += (s, e) => LayoutNotes();

            var nav = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Panel };
            prevChapter = NavButton("Previous", true);
            nextChapter = NavButton("Next", false);
            prevChapter.Click += (s, e) => GoChapter(-1);
            nextChapter.Click += (s, e) => GoChapter(1);
            var prevPage = new Button { Text = "<", Width = 36, Height = 28, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Panel };
            var nextPage = new Button { Text = ">", Width = 36, Height = 28, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Panel };
            prevPage.FlatAppearance.BorderSize = 0; nextPage.FlatAppearance.BorderSize = 0;
            prevPage.Click += (s, e) => GoPage(-1);
            nextPage.Click += (s, e) => GoPage(1);
            pageBox = new TextBox { Width = 52, TextAlign = HorizontalAlignment.Center, Font = new Font("Segoe UI", 11f) };
            pageBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { JumpToPage(); e.SuppressKeyPress = true; } };
            var pageLabel = new Label { Text = "Page", AutoSize = true, ForeColor = Color.White, Padding = new Padding(0, 6, 0, 0) };
            var center = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, BackColor = Panel, Anchor = AnchorStyles.Top };
            center.Controls.Add(prevPage); center.Controls.Add(pageLabel); center.Controls.Add(pageBox); center.Controls.Add(nextPage);
            nav.Controls.Add(prevChapter); nav.Controls.Add(nextChapter); nav.Controls.Add(center);
            // The page controls are centered by hand, since the panel only docks the chapter
            // buttons to its edges.
            nav.Resize += (s, e) => { center.Left = Math.Max(0, (nav.Width - center.Width) / 2); center.Top = 10; };
            statusLabel = new Label
            {
                Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.FromArgb(170, 190, 205),
                BackColor = Panel, Padding = new Padding(14, 2, 0, 0), Font = new Font("Segoe UI", 8.5f)
            };

            // As in the left pane, the Fill host is added first. The status label, added after
            // nav, docks below it at the very bottom.
            split.Panel2.Controls.Add(pageHost);
            split.Panel2.Controls.Add(nav);
            split.Panel2.Controls.Add(statusLabel);
            split.Panel2.Controls.Add(ribbon);
        }

        /// <summary>
        /// Builds a flat toolbar button with a tooltip and the given click handler.
        /// </summary>
        private Button ToolButton(string text, string tip, EventHandler click)
        {
            var button = new Button
            {
                Text = text, AutoSize = true, Height = 28, Margin = new Padding(8, 3, 0, 0),
                FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(28, 38, 54),
                Padding = new Padding(8, 0, 8, 0)
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += click;
            new ToolTip().SetToolTip(button, tip);
            return button;
        }

        /// <summary>
        /// The fallback text is shown only until UpdateNav replaces it with neighbouring chapter
        /// titles. The left flag sets the docking edge and the text alignment.
        /// </summary>
        private Button NavButton(string fallback, bool left)
        {
            return new Button
            {
                Text = fallback, Width = 220, Height = 28, FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(200, 210, 220), BackColor = Panel,
                TextAlign = left ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight,
                Dock = left ? DockStyle.Left : DockStyle.Right,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        /// <summary>
        /// The tree is rebuilt from scratch on each call. suppressTree is held for the whole
        /// rebuild because clearing and adding nodes can fire AfterSelect.
        /// </summary>
        private void RebuildTree()
        {
            suppressTree = true;
            tree.BeginUpdate();
            tree.Nodes.Clear();
            string filter = (filterBox.Text ?? "").Trim();
            foreach (var book in books)
            {
                var bookNode = new TreeNode(book.title + "   " + book.subtitle)
                {
                    Tag = book, NodeFont = boldNodeFont
                };
                // Chapters are grouped by part, with an empty part counted as "Chapters". Group
                // nodes are made only when a book has more than one part; otherwise chapters hang
                // directly under the book.
                var parts = book.chapters.GroupBy(c => string.IsNullOrEmpty(c.part) ? "Chapters" : c.part).ToList();
                bool groups = parts.Count > 1;
                foreach (var group in parts)
                {
                    TreeNode holder = bookNode;
                    if (groups)
                    {
                        holder = new TreeNode(group.Key) { ForeColor = Color.FromArgb(140, 155, 170) };
                        bookNode.Nodes.Add(holder);
                    }
                    foreach (var chapter in group)
                    {
                        // The filter is a case-insensitive substring match on chapter titles only.
                        if (filter.Length > 0 && chapter.title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        string title = chapter.title;
                        // Chapters in the "The Book" part show their first page's number label
                        // after the title.
                        if (chapter.part == "The Book" && chapter.pages.Count > 0)
                            title += "    " + chapter.pages[0].numberLabel;
                        // Marks chapters that have at least one sticky note on any of their pages.
                        if (ChapterHasNote(book, chapter)) title += "   note";
                        var node = new TreeNode(title) { Tag = chapter };
                        // The current chapter is matched by both chapter id and book id, and shown
                        // in bold.
                        if (currentChapter != null && chapter.id == currentChapter.id && currentBook != null && book.id == currentBook.id)
                            node.NodeFont = boldNodeFont;
                        holder.Nodes.Add(node);
                    }
                    // A part with no matching chapters is dropped. For example, with parts "Part
                    // One" and "Part Two" and a filter that matches only in Part Two, the Part One
                    // node is removed.
                    if (groups && holder.Nodes.Count == 0) bookNode.Nodes.Remove(holder);
                }
                // While a filter is set, books without a match are hidden and matching books are
                // expanded. Without a filter, only the open book is expanded.
                if (filter.Length == 0 || bookNode.Nodes.Count > 0)
                {
                    tree.Nodes.Add(bookNode);
                    if (filter.Length > 0 || (currentBook != null && book.id == currentBook.id)) bookNode.Expand();
                    else bookNode.Collapse();
                }
            }
            tree.EndUpdate();
            suppressTree = false;
        }

        /// <summary>
        /// Tests whether any note belongs to this book and to one of the chapter's page ids. This
        /// runs for every chapter on each rebuild and scans all notes each time.
        /// </summary>
        private bool ChapterHasNote(Book book, Chapter chapter)
        {
            var ids = new HashSet<string>(chapter.pages.Select(p => p.id));
            return state.notes.Any(n => n.bookId == book.id && ids.Contains(n.pageId));
        }

        /// <summary>
        /// A node's Tag is a Chapter, a Book, or nothing for a part group. For a chapter, the book
        /// is found on its parent, or on its grandparent when a group node sits between them.
        /// </summary>
        private void TreeAfterSelect(object sender, TreeViewEventArgs e)
        {
            if (suppressTree || e.Node == null) return;
            var chapter = e.Node.Tag as Chapter;
            Book book = e.Node.Tag as Book;
            if (book == null && e.Node.Parent != null)
            {
                book = (e.Node.Parent.Tag as Book) ?? (e.Node.Parent.Parent != null ? e.Node.Parent.Parent.Tag as Book : null);
            }
            // A chapter with pages opens at its first page. A book node, a group node, or a
            // chapter without pages opens the book's first page instead, as long as that page
            // exists.
            if (chapter != null && book != null && chapter.pages.Count > 0)
                Open(book, chapter, chapter.pages[0]);
            else if (book != null && book.chapters.Count > 0 && book.chapters[0].pages.Count > 0)
                Open(book, book.chapters[0], book.chapters[0].pages[0]);
        }

        /// <summary>
        /// Lists every page of the current book in chapter order, each paired with its chapter; the
        /// list is empty when no book is open. It is rebuilt on each call.
        /// </summary>
        private List<Tuple<Chapter, BookPage>> FlatPages()
        {
            var flat = new List<Tuple<Chapter, BookPage>>();
            if (currentBook == null) return flat;
            foreach (var chapter in currentBook.chapters)
                foreach (var page in chapter.pages)
                    flat.Add(Tuple.Create(chapter, page));
            return flat;
        }

        /// <summary>
        /// Looks up the saved book, then the chapter holding the saved page id. Either one missing
        /// falls back to the first page of the first book. With no pages anywhere, only the tree is
        /// drawn.
        /// </summary>
        private void RestorePlace()
        {
            Book book = null; Chapter chapter = null; BookPage page = null;
            if (state.place != null)
            {
                book = books.FirstOrDefault(b => b.id == state.place.bookId);
                if (book != null)
                    foreach (var c in book.chapters)
                    {
                        page = c.pages.FirstOrDefault(p => p.id == state.place.pageId);
                        if (page != null) { chapter = c; break; }
                    }
            }
            if (page == null && books.Count > 0 && books[0].chapters.Count > 0 && books[0].chapters[0].pages.Count > 0)
            {
                book = books[0]; chapter = book.chapters[0]; page = chapter.pages[0];
            }
            if (page != null) Open(book, chapter, page);
            else RebuildTree();
        }

        private void Open(Book book, Chapter chapter, BookPage page)
        {
            currentBook = book; currentChapter = chapter; currentPage = page;
            // Pending selection offsets belong to the previous page, so they are dropped here.
            pendingStart = -1; pendingLength = 0; pendingPage = null;
            var flat = FlatPages();
            currentIndex = 0;
            // currentIndex stays 0 if the page is not found in the flat list.
            for (int i = 0; i < flat.Count; i++)
                if (flat[i].Item2.id == page.id) { currentIndex = i; break; }

            // The page is drawn first. RebuildTree then bolds the new chapter, UpdateNav relabels
            // the chapter buttons, and Save records the place.
            ShowPage();
            RebuildTree();
            UpdateNav();
            Save();
        }

        private void ShowPage()
        {
            // Loading a page must not be mistaken for the reader's own selection.
            loadingPage = true;
            // Old note views are removed before the text changes; MountNotes adds this page's
            // notes at the end.
            ClearNoteViews();
            reader.Clear();
            reader.Text = currentPage.Plain;
            // The whole text is reset to body formatting first. Headings and stored highlights are
            // then painted over it, in that order.
            reader.SelectAll();
            reader.SelectionFont = bodyFont;
            reader.SelectionColor = Ink;
            reader.SelectionAlignment = HorizontalAlignment.Left;
            reader.SelectionBackColor = Paper;

            FormatHeadings();
            ApplyStoredHighlights();
            // Clearing the selection and scrolling to the caret opens each page at its top.
            reader.Select(0, 0);
            reader.ScrollToCaret();
            loadingPage = false;

            // A page has at most one ribbon, since ToggleRibbon removes any existing one before
            // adding another.
            var ribbon = state.ribbons.FirstOrDefault(r => r.bookId == currentBook.id && r.pageId == currentPage.id);
            if (ribbon == null) ribbonStrip.Width = 0;
            else
            {
                ribbonStrip.Width = 14;
                ribbonStrip.BackColor = Pens.Ink(ribbon.color);
            }

            whereLabel.Text = currentChapter.title;
            // A page with no number label shows an empty page box.
            pageBox.Text = currentPage.numberLabel ?? "";
            MountNotes();
        }

        /// <summary>
        /// Walks the paragraphs separated by blank lines while keeping a running character offset
        /// into the text. Each paragraph adds its own length, plus 2 for the separator unless it is
        /// the last. For example, "STEP ONE\n\nText" styles offsets 0 to 8 as a heading, and the
        /// next paragraph starts at 10.
        /// </summary>
        private void FormatHeadings()
        {
            string[] paragraphs = (reader.Text ?? "").Split(new[] { "\n\n" }, StringSplitOptions.None);
            int position = 0;
            for (int i = 0; i < paragraphs.Length; i++)
            {
                string p = paragraphs[i];
                if (IsHeading(p))
                {
                    reader.Select(position, p.Length);
                    reader.SelectionFont = headingFont;
                    reader.SelectionAlignment = HorizontalAlignment.Center;
                    reader.SelectionColor = Color.FromArgb(26, 40, 70);
                }
                position += p.Length;
                if (i < paragraphs.Length - 1) position += 2;
            }
        }

        /// <summary>
        /// A paragraph is a heading if it starts with "Chapter " and is under 20 characters long.
        /// It is also a heading if it is under 48 characters and has more than two letters, none of
        /// them non-uppercase. For example, "STEP ONE" qualifies, while "A" and "Step One" do not.
        /// </summary>
        private bool IsHeading(string paragraph)
        {
            if (paragraph.StartsWith("Chapter ") && paragraph.Length < 20) return true;
            int letters = paragraph.Count(char.IsLetter);
            int lower = paragraph.Count(c => char.IsLetter(c) && !char.IsUpper(c));
            return paragraph.Length < 48 && lower == 0 && letters > 2;
        }

        private void ApplyStoredHighlights()
        {
            // Only marks that fit inside the current text and are non-empty are painted. Marks are
            // painted in order of their start offset.
            foreach (var mark in state.highlights.Where(h => h.bookId == currentBook.id && h.pageId == currentPage.id).OrderBy(h => h.start))
            {
                if (mark.start < 0 || mark.end > reader.TextLength || mark.start >= mark.end) continue;
                reader.Select(mark.start, mark.end - mark.start);
                reader.SelectionBackColor = Pens.Ink(mark.color);
            }
        }

        private void ReaderSelectionChanged(object sender, EventArgs e)
        {
            // Selections made in code while another control has focus, such as by search or by a
            // color click, are ignored here. A collapsed selection clears the range but keeps
            // pendingPage; the length checks elsewhere make that harmless.
            if (loadingPage || !reader.Focused) return;
            if (reader.SelectionLength > 0)
            {
                pendingStart = reader.SelectionStart;
                pendingLength = reader.SelectionLength;
                pendingPage = currentPage == null ? null : currentPage.id;
                statusLabel.Text = "";
            }
            else
            {
                pendingStart = -1;
                pendingLength = 0;
            }
        }

        /// <summary>
        /// Only records a non-empty selection and never clears one. This keeps the range alive when
        /// focus moves to a toolbar button.
        /// </summary>
        private void RememberSelection()
        {
            if (reader.SelectionLength > 0 && currentPage != null)
            {
                pendingStart = reader.SelectionStart;
                pendingLength = reader.SelectionLength;
                pendingPage = currentPage.id;
            }
        }

        /// <summary>
        /// The pen and the dot borders change even when nothing is selected; in that case only the
        /// pen is saved.
        /// </summary>
        private void ChooseColor(string colorName, Button button)
        {
            pen = colorName;
            foreach (var c in button.Parent.Controls)
            {
                var b = c as Button;
                if (b != null && b.Tag is string)
                    b.FlatAppearance.BorderSize = (string)b.Tag == colorName ? 2 : 0;
            }
            // A range from another page, or no range at all, only changes the pen color.
            if (pendingLength <= 0 || currentPage == null || pendingPage != currentPage.id)
            {
                statusLabel.Text = "Select some text, then pick a color.";
                Save();
                return;
            }
            statusLabel.Text = "";
            // The mark is stored and saved first, then painted directly instead of reloading the
            // page. The pending range stays set, so picking another color recolors the same text.
            ApplyHighlight(pendingStart, pendingStart + pendingLength, colorName);
            reader.Select(pendingStart, pendingLength);
            reader.SelectionBackColor = Pens.Ink(colorName);
        }

        /// <summary>
        /// Cuts the new range out of every mark on this page, then adds the new mark, so marks on a
        /// page never overlap. For example, yellow 10–30 and then green 20–40 leaves yellow 10–20
        /// and green 20–40. Marks on other pages pass through unchanged.
        /// </summary>
        private void ApplyHighlight(int start, int end, string color)
        {
            var kept = new List<HighlightMark>();
            foreach (var h in state.highlights)
            {
                if (h.bookId != currentBook.id || h.pageId != currentPage.id) { kept.Add(h); continue; }
                kept.AddRange(Subtract(h, start, end));
            }
            kept.Add(new HighlightMark { id = Guid.NewGuid().ToString(), bookId = currentBook.id, pageId = currentPage.id, start = start, end = end, color = color });
            state.highlights = kept;
            Save();
        }

        /// <summary>
        /// Uses the same cut as ApplyHighlight but adds no new mark, then paints the range back to
        /// the paper color.
        /// </summary>
        private void EraseSelection()
        {
            if (pendingLength <= 0 || currentPage == null || pendingPage != currentPage.id) return;
            int start = pendingStart;
            int end = pendingStart + pendingLength;
            var kept = new List<HighlightMark>();
            foreach (var h in state.highlights)
            {
                if (h.bookId != currentBook.id || h.pageId != currentPage.id) { kept.Add(h); continue; }
                kept.AddRange(Subtract(h, start, end));
            }
            state.highlights = kept;
            reader.Select(start, pendingLength);
            reader.SelectionBackColor = Paper;
            reader.Select(start, pendingLength);
            Save();
        }

        // Remove the part of a highlight that lies inside the cut, keeping the rest in its color.
        private List<HighlightMark> Subtract(HighlightMark mark, int cutStart, int cutEnd)
        {
            var result = new List<HighlightMark>();
            // Touching ranges are not overlapping, because ends are exclusive. For example, mark
            // 10–30 with cut 15–20 leaves 10–15 and 20–30, while cut 5–40 removes it. Each kept
            // piece gets a new id.
            if (mark.end <= cutStart || mark.start >= cutEnd) { result.Add(mark); return result; }
            if (mark.start < cutStart)
                result.Add(new HighlightMark { id = Guid.NewGuid().ToString(), bookId = mark.bookId, pageId = mark.pageId, start = mark.start, end = cutStart, color = mark.color });
            if (cutEnd < mark.end)
                result.Add(new HighlightMark { id = Guid.NewGuid().ToString(), bookId = mark.bookId, pageId = mark.pageId, start = cutEnd, end = mark.end, color = mark.color });
            return result;
        }

        /// <summary>
        /// Clicking Mark with the ribbon's own color removes it, and any other pen color replaces
        /// it. ShowPage then redraws the page so the strip updates.
        /// </summary>
        private void ToggleRibbon()
        {
            if (currentPage == null) return;
            var existing = state.ribbons.FirstOrDefault(r => r.bookId == currentBook.id && r.pageId == currentPage.id);
            if (existing != null && existing.color == pen) state.ribbons.Remove(existing);
            else
            {
                if (existing != null) state.ribbons.Remove(existing);
                state.ribbons.Add(new PageRibbon { id = Guid.NewGuid().ToString(), bookId = currentBook.id, pageId = currentPage.id, color = pen });
            }
            ShowPage();
            Save();
        }

        private void AddNote()
        {
            if (currentPage == null) return;
            // New notes are staggered by how many notes the page already has. x and y are
            // fractions of the page size marking the note's center. For example, with 5 existing
            // notes, x = 0.58 + 2 × 0.06 = 0.70 and y = 0.30 + 1 × 0.08 = 0.38.
            int siblings = state.notes.Count(n => n.bookId == currentBook.id && n.pageId == currentPage.id);
            var note = new StickyNote
            {
                id = Guid.NewGuid().ToString(),
                bookId = currentBook.id, pageId = currentPage.id,
                text = "", color = pen,
                x = Math.Min(0.78, 0.58 + (siblings % 3) * 0.06), y = Math.Min(0.72, 0.30 + (siblings % 4) * 0.08),
                width = 210, height = 160,
                z = state.notes.Count == 0 ? 1 : state.notes.Max(n => n.z) + 1
            };
            state.notes.Add(note);
            MountNotes();
            // Rebuilt so the chapter picks up its note marker.
            RebuildTree();
            Save();
        }

        /// <summary>
        /// Removes and disposes every current note view and empties the map.
        /// </summary>
        private void ClearNoteViews()
        {
            foreach (var nv in noteViews.Values) { pageHost.Controls.Remove(nv); nv.Dispose(); }
            noteViews.Clear();
        }

        private void MountNotes()
        {
            ClearNoteViews();
            if (currentPage == null) return;
            // Views are added in rising z order, and each is brought to the front, so the note
            // with the highest z ends up on top. Each view receives the form as well as its note.
            foreach (var note in state.notes.Where(n => n.bookId == currentBook.id && n.pageId == currentPage.id).OrderBy(n => n.z))
            {
                var view = new NoteView(note, this);
                noteViews[note.id] = view;
                pageHost.Controls.Add(view);
                view.BringToFront();
            }
            LayoutNotes();
        }

        /// <summary>
        /// Converts each note's stored fractions into pixel bounds within pageHost, measured from
        /// the paper frame. For example, with the frame at Left 48 and Width 800, x 0.6 and width
        /// 210 give left = 48 + 480 − 105 = 423.
        /// </summary>
        public void LayoutNotes()
        {
            var page = reader.Parent;
            if (page == null) return;
            foreach (var note in state.notes.Where(n => currentBook != null && currentPage != null && n.bookId == currentBook.id && n.pageId == currentPage.id))
            {
                NoteView view;
                if (!noteViews.TryGetValue(note.id, out view)) continue;
                int w = (int)note.width, h = (int)note.height;
                view.Bounds = new Rectangle(
                    page.Left + (int)(note.x * page.Width) - w / 2,
                    page.Top + (int)(note.y * page.Height) - h / 2, w, h);
            }
        }

        /// <summary>
        /// The inverse of LayoutNotes: the view's center becomes a fraction of the frame, clamped
        /// to 0.08–0.92 across and 0.08–0.94 down. The size is stored in pixels. For example, Left
        /// 423 and Width 210 on the frame above give (423 − 48 + 105) / 800 = 0.6. A frame with no
        /// size is skipped to avoid dividing by zero.
        /// </summary>
        public void CommitNote(StickyNote note)
        {
            var page = reader.Parent;
            if (page == null || page.Width < 1 || page.Height < 1) return;
            NoteView view;
            if (noteViews.TryGetValue(note.id, out view))
            {
                note.x = Math.Min(0.92, Math.Max(0.08, (view.Left - page.Left + view.Width / 2.0) / page.Width));
                note.y = Math.Min(0.94, Math.Max(0.08, (view.Top - page.Top + view.Height / 2.0) / page.Height));
                note.width = view.Width; note.height = view.Height;
            }
            Save();
        }

        public void DeleteNote(StickyNote note)
        {
            // Notes are matched by id. The tree is rebuilt afterwards because the chapter may lose
            // its note marker.
            state.notes.RemoveAll(n => n.id == note.id);
            NoteView view;
            if (noteViews.TryGetValue(note.id, out view)) { pageHost.Controls.Remove(view); noteViews.Remove(note.id); }
            Save();
            RebuildTree();
        }

        public void RaiseNote(StickyNote note)
        {
            // Lifting z above every note keeps this note on top when MountNotes next orders the
            // views.
            note.z = state.notes.Count == 0 ? 1 : state.notes.Max(n => n.z) + 1;
            NoteView view;
            if (noteViews.TryGetValue(note.id, out view)) view.BringToFront();
            Save();
        }

        private void UpdateNav()
        {
            var chapters = currentBook == null ? new List<Chapter>() : currentBook.chapters;
            // An index of -1, when no chapter is open or it is not found, blanks and disables both
            // buttons. At the first or last chapter, only the button on that side is blanked and
            // disabled.
            int idx = currentChapter == null ? -1 : chapters.FindIndex(c => c.id == currentChapter.id);
            prevChapter.Text = idx > 0 ? "<  " + chapters[idx - 1].title : "";
            nextChapter.Text = (idx >= 0 && idx < chapters.Count - 1) ? chapters[idx + 1].title + "  >" : "";
            prevChapter.Enabled = idx > 0;
            nextChapter.Enabled = idx >= 0 && idx < chapters.Count - 1;
        }

        private void GoPage(int delta)
        {
            var flat = FlatPages();
            if (flat.Count == 0) return;
            // Steps through the flat list, so paging crosses chapter boundaries. At either end the
            // index is clamped, and the same page is opened again.
            int next = Math.Max(0, Math.Min(flat.Count - 1, currentIndex + delta));
            Open(currentBook, flat[next].Item1, flat[next].Item2);
        }

        private void GoChapter(int delta)
        {
            if (currentBook == null || currentChapter == null) return;
            // The move goes one chapter at a time. A target chapter with no pages stops the move;
            // it is not skipped over.
            int idx = currentBook.chapters.FindIndex(c => c.id == currentChapter.id) + delta;
            if (idx < 0 || idx >= currentBook.chapters.Count) return;
            var chapter = currentBook.chapters[idx];
            if (chapter.pages.Count == 0) return;
            Open(currentBook, chapter, chapter.pages[0]);
        }

        private void JumpToPage()
        {
            string wanted = (pageBox.Text ?? "").Trim();
            // Labels are compared as exact strings, not as numbers. OrderBy on the comparison
            // sorts false before true, and the sort is stable, so the rest stay in book order.
            // While a "The Book" chapter is open, only "The Book" chapters can match. No match
            // leaves the page as it is.
            if (wanted.Length == 0 || currentBook == null) return;
            // Imported books number each chapter's pages from 1, so the open chapter is looked in
            // first.
            foreach (var chapter in currentBook.chapters.OrderBy(c => c != currentChapter))
                foreach (var page in chapter.pages)
                    if (page.numberLabel == wanted && (chapter.part == "The Book" || currentChapter == null || currentChapter.part != "The Book"))
                    {
                        Open(currentBook, chapter, page);
                        return;
                    }
        }

        private void FindNext()
        {
            string q = (searchBox.Text ?? "").Trim();
            // Queries shorter than two characters are ignored.
            if (q.Length < 2 || currentBook == null) return;
            var flat = FlatPages();
            // The search starts on the current page just after the current selection and wraps
            // round the whole book, ending on the current page again from the start of its text.
            int start = Math.Max(0, currentIndex);
            // The loop runs one more time than there are pages. The last pass returns to the
            // starting page and, since i is no longer 0, searches it from offset 0. For example,
            // with three pages and currentIndex 1, the pages visited are 1, 2, 0 and 1 again.
            for (int i = 0; i <= flat.Count; i++)
            {
                var item = flat[(start + i) % flat.Count];
                string text = item.Item2.Plain;
                // Starting after the current selection moves each Enter on to the next match.
                int from = (i == 0 && item.Item2.id == currentPage.id) ? reader.SelectionStart + reader.SelectionLength : 0;
                int pos = text.IndexOf(q, from, StringComparison.OrdinalIgnoreCase);
                if (pos >= 0)
                {
                    if (item.Item2.id != currentPage.id)
                    {
                        Open(currentBook, item.Item1, item.Item2);
                    }
                    // pos is an offset into the page's Plain text, which ShowPage loads into the
                    // reader. Open runs first when the match is on another page.
                    reader.Select(pos, q.Length);
                    reader.ScrollToCaret();
                    // The range is set here directly, because ReaderSelectionChanged ignores the
                    // select while the search box has focus. A color click can then highlight the
                    // match.
                    pendingStart = pos; pendingLength = q.Length; pendingPage = currentPage.id;
                    return;
                }
            }
            statusLabel.Text = "No matches.";
        }

        private void ImportText()
        {
            using (var dialog = new OpenFileDialog { Filter = "Text files (*.txt;*.md)|*.txt;*.md|All files (*.*)|*.*", Title = "Import a text you already have the right to read" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The new book joins books, where it has no bundled id. BookFromText always yields
                // at least one chapter with at least one page, so Open runs and its Save stores
                // the book among userBooks.
                string text = File.ReadAllText(dialog.FileName);
                string title = Path.GetFileNameWithoutExtension(dialog.FileName);
                var book = BookFromText(text, title);
                books.Add(book);
                if (book.chapters.Count > 0 && book.chapters[0].pages.Count > 0)
                    Open(book, book.chapters[0], book.chapters[0].pages[0]);
                statusLabel.Text = "Imported " + title + ".";
            }
        }

        private Book BookFromText(string text, string title)
        {
            // Splits the text into chapters at heading lines. Text before the first heading goes
            // into a chapter named "Text", and a "#" prefix is stripped from heading names.
            string[] raw = text.Replace("\r\n", "\n").Split('\n');
            var chapters = new List<Tuple<string, string>>();
            string chapterName = "Text";
            var buffer = new List<string>();
            // A chapter is recorded only if its body has text. With two headings in a row, only
            // the second name survives.
            Action flush = () =>
            {
                string body = string.Join("\n", buffer).Trim();
                buffer.Clear();
                if (body.Length == 0) return;
                chapters.Add(Tuple.Create(chapterName, body));
            };
            foreach (var line in raw)
            {
                var trimmed = line.Trim();
                if (IsImportHeading(trimmed)) { flush(); chapterName = trimmed.TrimStart('#').Trim(); }
                else buffer.Add(line);
            }
            flush();
            // Text with no body under any heading, such as headings only, becomes one chapter
            // named after the file, holding the whole text.
            if (chapters.Count == 0) chapters.Add(Tuple.Create(title, text));

            // Ids are derived from the new book id: chapters get "-c" plus their index, and pages
            // get the chapter and page indexes. Page numbers restart at 1 in each chapter. Every
            // chapter is in the single "Imported" part, so the tree shows no group nodes for these
            // books.
            string bookId = "user-" + Guid.NewGuid().ToString("N");
            var book = new Book { id = bookId, title = title, subtitle = "Imported text", note = "A text you imported.", chapters = new List<Chapter>() };
            for (int i = 0; i < chapters.Count; i++)
            {
                var pages = Chunk(chapters[i].Item2);
                var chapter = new Chapter { id = bookId + "-c" + i, title = chapters[i].Item1, part = "Imported", pages = new List<BookPage>() };
                for (int p = 0; p < pages.Count; p++)
                    chapter.pages.Add(new BookPage { id = bookId + "-" + i + "-" + p, numberLabel = (p + 1).ToString(), paragraphs = pages[p] });
                book.chapters.Add(chapter);
            }
            return book;
        }

        /// <summary>
        /// A heading is a "#" line under 80 characters, or an all-capitals line with at least 4
        /// letters, no more than 70 characters, and no closing period. For example, "PART TWO"
        /// counts; "NOTE." and "Part Two" do not. A blank line has no letters, so it never counts.
        /// </summary>
        private bool IsImportHeading(string line)
        {
            if (line.StartsWith("#") && line.Length < 80) return true;
            int letters = line.Count(char.IsLetter);
            return letters >= 4 && line.Length <= 70 && !line.EndsWith(".") && line.All(c => !char.IsLetter(c) || char.IsUpper(c));
        }

        // Group paragraphs into pages of roughly this many words.
        private List<List<string>> Chunk(string body)
        {
            // Paragraphs are separated by blank lines, and single line breaks inside a paragraph
            // become spaces.
            var paragraphs = body.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Replace("\n", " ").Trim()).Where(p => p.Length > 0).ToList();
            int target = 230;
            var pages = new List<List<string>>();
            var current = new List<string>();
            int count = 0;
            foreach (var p in paragraphs)
            {
                int words = p.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
                // A page closes only when the next paragraph would take it past 230 words and the
                // page already has more than 80 words. Paragraphs are never split, so pages can
                // run long. For example, 200 words plus a 50-word paragraph starts a new page, but
                // 60 words plus 300 stays on one page of 360 words.
                if (current.Count > 0 && count + words > target && count > 80)
                {
                    pages.Add(current); current = new List<string> { p }; count = words;
                }
                else { current.Add(p); count += words; }
            }
            if (current.Count > 0) pages.Add(current);
            // An empty body still produces one blank page, so every chapter has a page to open.
            if (pages.Count == 0) pages.Add(new List<string> { "" });
            return pages;
        }
    }
}
