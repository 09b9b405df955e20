/*
 * These xUnit tests open ReaderForm on a throwaway state folder, drive its controls and private
 * members, and check both the screen and the saved state file. The constructor points
 * XDG_CONFIG_HOME at a new temp folder before the form is built, so the state file lands under it.
 * Dispose closes the form first and then deletes that folder. Helpers reach private fields and
 * methods by reflection and re-read the saved JSON on every access, so assertions see what was
 * actually persisted. Parallel runs are turned off because the environment variable is shared by
 * the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinciplesBeforePersonalities.Tests
{
    // Each test opens the reader as Program does, on a fresh state folder, and drives its controls.
    public class ReaderTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// folder and starts with no saved state.
        /// </summary>
        private readonly string config = Path.Combine(Path.GetTempPath(), "pbp-tests-" + Guid.NewGuid().ToString("N"));
        private ReaderForm form;

        public ReaderTests()
        {
            // This must happen before Start, because the state path under this folder is resolved
            // by the form that Start builds.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            form = Start();
        }

        public void Dispose()
        {
            form.Dispose();
            // The folder is deleted recursively only after the form is disposed, since the form
            // writes its state file there.
            Directory.Delete(config, true);
        }

        private static ReaderForm Start()
        {
            var started = new ReaderForm();
            started.Show();
            // DoEvents runs the window messages queued by Show before any test reads the form's
            // controls.
            Application.DoEvents();
            return started;
        }

        /// <summary>
        /// Restart simulates reopening the program: the new form reads back the same state file the
        /// old one wrote.
        /// </summary>
        private void Restart()
        {
            form.Dispose();
            form = Start();
        }

        private T Get<T>(string field)
        {
            // The field name must match exactly: an unknown name makes GetField return null, so
            // GetValue throws, and a wrong T fails the cast.
            return (T)typeof(ReaderForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private object Call(string method, params object[] args)
        {
            // Exceptions thrown inside the method come back wrapped in TargetInvocationException,
            // and void methods return null.
            return typeof(ReaderForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private string StatePath { get { return Path.Combine(config, "Principles Before Personalities", "library-state.json"); } }
        /// <summary>
        /// The file is re-read and deserialized on each use, so it always reflects the last save,
        /// and it throws if nothing has been saved yet.
        /// </summary>
        private SavedState Saved { get { return new JavaScriptSerializer().Deserialize<SavedState>(File.ReadAllText(StatePath)); } }
        private string PageId { get { return Get<BookPage>("currentPage").id; } }
        private RichTextBox Reader { get { return Get<RichTextBox>("reader"); } }

        private static IEnumerable<Control> All(Control root)
        {
            // The walk is depth-first and yields each parent before its children, so First finds
            // the outermost match in control order.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        // A colour dot by its pen name, or any other button by its text.
        private static void Click(Control root, string name)
        {
            // A string Tag takes precedence over Text, so a colour dot is matched by its pen name.
            // First throws if no button matches.
            All(root).OfType<Button>().First(b => (b.Tag as string ?? b.Text) == name).PerformClick();
        }

        private void Click(string name) { Click(form, name); }

        // The reader's own mouse-up path takes the selection as the pending one.
        private void Select(int start, int length)
        {
            Reader.Select(start, length);
            // Setting the selection in code raises no mouse-up, so the handler is invoked
            // directly.
            Call("RememberSelection");
        }

        private IEnumerable<string> Marks()
        {
            // Each mark is formatted as "color start-end" and sorted by start, for example "yellow
            // 10-15".
            return Saved.highlights.OrderBy(h => h.start).Select(h => h.color + " " + h.start + "-" + h.end);
        }

        [Fact]
        public void StartOpensTheFirstBundledPageAndSavesThatPlace()
        {
            Assert.Equal("foreword-i", PageId);
            Assert.StartsWith("FOREWORD\n\nThis small book", Reader.Text);
            Assert.Equal("The Patient Reader   Notes on reading slowly", Get<TreeView>("tree").Nodes[0].Text);
            Assert.Equal("patient-reader", Saved.place.bookId);
            Assert.Equal("foreword-i", Saved.place.pageId);
        }

        [Fact]
        public void TreeOpensChaptersAndBooksAndLabelsTheirNodes()
        {
            var tree = Get<TreeView>("tree");
            Assert.Equal(new[] { "Front Matter", "The Book" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            // A chapter node is labelled with its title, four spaces, then the page label of its
            // first page.
            Assert.Equal("The Margin    3", tree.Nodes[0].Nodes[1].Nodes[1].Text);
            tree.SelectedNode = tree.Nodes[0].Nodes[1].Nodes[1];
            Assert.Equal("page-3", PageId);
            Assert.Equal("The Margin", Get<Label>("whereLabel").Text);

            // Selecting a book node opens its first page.
            tree.SelectedNode = tree.Nodes[0];
            Assert.Equal("foreword-i", PageId);
            Click("Note");
            // A chapter holding a note gets "   note" after its title in place of the page label.
            Assert.Equal("Foreword   note", tree.Nodes[0].Nodes[0].Nodes[0].Text);
        }

        [Fact]
        public void FilterKeepsMatchingChaptersAndDropsEmptyPartsAndBooks()
        {
            var tree = Get<TreeView>("tree");
            var filter = Get<TextBox>("filterBox");
            // The filter matches without regard to case: "MARGIN" finds "The Margin".
            filter.Text = "MARGIN";
            var part = tree.Nodes.Cast<TreeNode>().Single().Nodes.Cast<TreeNode>().Single();
            Assert.Equal("The Book", part.Text);
            Assert.Equal("The Margin    3", part.Nodes.Cast<TreeNode>().Single().Text);

            filter.Text = "nothing like it";
            Assert.Equal(0, tree.Nodes.Count);

            filter.Text = "";
            // With the filter cleared, Front Matter shows its 1 chapter again and The Book its 3.
            Assert.Equal(new[] { 1, 3 }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Nodes.Count));
        }

        [Fact]
        public void PageAndChapterButtonsTurnAndStopAtTheEnds()
        {
            var previous = Get<Button>("prevChapter");
            var next = Get<Button>("nextChapter");
            // On the first page "<" stays put and the previous-chapter button is disabled.
            Click("<");
            Assert.Equal("foreword-i", PageId);
            Assert.False(previous.Enabled);
            Click(">");
            Assert.Equal("foreword-ii", PageId);
            // The next-chapter button shows the next chapter's title followed by "  >".
            Assert.Equal("The Lantern  >", next.Text);
            next.PerformClick();
            Assert.Equal("page-1", PageId);
            Assert.Equal("<  Foreword", previous.Text);
            next.PerformClick();
            next.PerformClick();
            Click(">");
            Assert.Equal("page-5", PageId);
            // At page-5 there is no further chapter, so the button's text is empty.
            Assert.Equal("", next.Text);
            previous.PerformClick();
            Assert.Equal("page-3", PageId);
        }

        [Fact]
        public void JumpOpensALabelledPageAndKeepsToTheBookWhileInIt()
        {
            var box = Get<TextBox>("pageBox");
            box.Text = "ii";
            Call("JumpToPage");
            Assert.Equal("foreword-ii", PageId);
            // The label is trimmed, so " 4 " finds page 4.
            box.Text = " 4 ";
            Call("JumpToPage");
            Assert.Equal("page-4", PageId);
            // None of these leave page-4: an unknown number, an empty box, and "i", which is not
            // resolved from inside the book.
            foreach (var label in new[] { "i", "99", "" })
            {
                box.Text = label;
                Call("JumpToPage");
                Assert.Equal("page-4", PageId);
            }

            // An imported book numbers each chapter's pages from 1, so the open chapter's page wins.
            var book = (Book)Call("BookFromText", "ONE SIDE\nfirst\n\nTWO SIDE\nsecond", "Sides");
            // The book is added to the list directly, so no file import is involved.
            Get<List<Book>>("books").Add(book);
            Call("Open", book, book.chapters[1], book.chapters[1].pages[0]);
            box.Text = "1";
            Call("JumpToPage");
            Assert.Equal(book.chapters[1].pages[0].id, PageId);
        }

        [Fact]
        public void HighlightStoresTheSelectionAndCutsOverlappingMarks()
        {
            // Yellow covers 10-20; pink over 15-25 then trims yellow to 10-15 and stays whole
            // itself.
            Select(10, 10);
            Click("yellow");
            Select(15, 10);
            Click("pink");
            Assert.Equal(new[] { "yellow 10-15", "pink 15-25" }, Marks());
            Reader.Select(20, 1);
            // Character 20 lies inside pink 15-25, so the reader paints it with the pink ink.
            Assert.Equal(Pens.Ink("pink"), Reader.SelectionBackColor);

            Click(">");
            // On the new page nothing is selected, so the dot only changes the saved pen; the two
            // marks from page one remain.
            Click("blue");
            Assert.Equal("Select some text, then pick a color.", Get<Label>("statusLabel").Text);
            Assert.Equal("blue", Saved.pen);
            Assert.Equal(2, Saved.highlights.Count);
        }

        [Fact]
        public void EraseKeepsThePartsOfAMarkOutsideTheSelection()
        {
            // Green 10-30 with 15-20 erased leaves two green pieces, 10-15 and 20-30.
            Select(10, 20);
            Click("green");
            Select(15, 5);
            Click("Erase");
            Assert.Equal(new[] { "green 10-15", "green 20-30" }, Marks());
        }

        [Fact]
        public void MarkAddsRemovesAndReplacesThePageRibbon()
        {
            var strip = Get<Panel>("ribbonStrip");
            Click("Mark");
            Assert.Equal("yellow", Saved.ribbons.Single().color);
            // While a ribbon exists the strip is 14 wide; with none it collapses to 0.
            Assert.Equal(14, strip.Width);
            Click("Mark");
            Assert.Empty(Saved.ribbons);
            Assert.Equal(0, strip.Width);
            Click("Mark");
            Click("blue");
            // With a different pen active, Mark recolours the existing ribbon instead of removing
            // it.
            Click("Mark");
            Assert.Equal("blue", Saved.ribbons.Single().color);
            Assert.Equal(Pens.Ink("blue"), strip.BackColor);
        }

        [Fact]
        public void NotesAreAddedApartAndEditedRecolouredClampedAndClosed()
        {
            Click("Note");
            Click("Note");
            var notes = Saved.notes;
            // The second note sits right of, below and above the first in stacking order.
            Assert.True(notes[1].x > notes[0].x && notes[1].y > notes[0].y && notes[1].z > notes[0].z);

            var note = Get<SavedState>("state").notes[0];
            var view = Get<Dictionary<string, NoteView>>("noteViews")[note.id];
            All(view).OfType<TextBox>().Single().Text = "come back here";
            // The button at index 3 of the note view recolours the note; the asserts below expect
            // green, and the typed text is saved with it.
            All(view).OfType<Button>().ElementAt(3).PerformClick();
            Assert.Equal("come back here", Saved.notes[0].text);
            Assert.Equal("green", Saved.notes[0].color);

            view.Left = -2000;
            view.Top = 5000;
            // Far off-page positions are clamped to stored fractions of 0.08 and 0.94.
            form.CommitNote(note);
            Assert.Equal(0.08, Saved.notes[0].x);
            Assert.Equal(0.94, Saved.notes[0].y);

            // The "x" button deletes the note, so only the second one remains.
            Click(view, "x");
            Assert.Equal(notes[1].id, Saved.notes.Single().id);
        }

        [Fact]
        public void SavedStateComesBackAndAnUnreadableFileStartsEmpty()
        {
            Select(0, 8);
            Click("amber");
            Click("Mark");
            Click("Note");
            Click(">");
            // After restart the page, pen, highlight, ribbon and note are all read back from the
            // saved file.
            Restart();
            Assert.Equal("foreword-ii", PageId);
            Assert.Equal("amber", Get<string>("pen"));
            Click("<");
            Assert.Equal("amber 0-8", Marks().Single());
            Assert.Equal(Pens.Ink("amber"), Get<Panel>("ribbonStrip").BackColor);
            Assert.Single(Get<Dictionary<string, NoteView>>("noteViews"));

            form.Dispose();
            // Invalid JSON is not fatal: the form starts empty on the first bundled page.
            File.WriteAllText(StatePath, "{ not json");
            form = Start();
            Assert.Equal("foreword-i", PageId);
            Assert.Empty(Get<SavedState>("state").highlights);
        }

        [Fact]
        public void FindNextWalksEveryMatchOfTheBookAndWrapsRound()
        {
            Get<TextBox>("searchBox").Text = "lantern";
            var found = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                Call("FindNext");
                found.Add(PageId + "@" + Reader.SelectionStart);
                // The match is kept as the pending selection; 7 is the length of "lantern".
                Assert.Equal(7, Get<int>("pendingLength"));
            }
            var pages = Get<List<Book>>("books")[0].chapters.SelectMany(c => c.pages).ToList();
            // Match returns the position of the nth "lantern" on a page, found by searching on
            // from one past the previous hit.
            string Match(string pageId, int nth)
            {
                string text = pages.Single(p => p.id == pageId).Plain;
                int pos = text.IndexOf("lantern");
                for (int n = 1; n < nth; n++) pos = text.IndexOf("lantern", pos + 1);
                return pageId + "@" + pos;
            }
            // Search runs from foreword-i through both hits on page-1 and the one on page-3, then
            // wraps back to the first.
            Assert.Equal(new[] { Match("page-1", 1), Match("page-1", 2), Match("page-3", 1), Match("page-1", 1) }, found);

            Get<TextBox>("searchBox").Text = "nowhere";
            Call("FindNext");
            // A search with no hits leaves the page where it was.
            Assert.Equal("page-1", PageId);
            Assert.Equal("No matches.", Get<Label>("statusLabel").Text);
        }

        [Fact]
        public void ImportMakesChaptersAndPagesAndKeepsTheBook()
        {
            string Words(int n) { return string.Join(" ", Enumerable.Repeat("word", n)); }
            string file = Path.Combine(config, "Field Notes.txt");
            File.WriteAllText(file, "# Dropped\r\nTHE FIRST PART\r\n" + Words(200) + "\r\n\r\n" + Words(50)
                + "\r\n\r\nTHE LONG PART\r\n" + Words(60) + "\r\n\r\n" + Words(200) + "\r\n");
            // Mono's file dialog is a form of its own: its file name box takes the full path.
            var timer = new Timer { Interval = 200 };
            // ImportText blocks inside its modal dialog, so the timer polls for a second open form
            // and fills it in.
            timer.Tick += delegate
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (dialog == null) return;
                timer.Stop();
                // The file name box is the first combo box with an editable DropDown style.
                var name = All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = file;
                Click(dialog, "Open");
            };
            timer.Start();
            Call("ImportText");
            Assert.Equal("Imported Field Notes.", Get<Label>("statusLabel").Text);

            // Two headings in a row make one chapter; a page breaks past 230 words once it holds
            // over 80, so 60 words then 200 stay together.
            var book = Get<Book>("currentBook");
            Assert.Equal(new[] { "THE FIRST PART: 200 | 50", "THE LONG PART: 60+200" }, book.chapters.Select(c => c.title + ": "
                + string.Join(" | ", c.pages.Select(p => string.Join("+", p.paragraphs.Select(x => x.Split(' ').Length))))));
            // Page labels restart within each chapter, so the first chapter's second page is "2".
            Assert.Equal("2", book.chapters[0].pages[1].numberLabel);

            Restart();
            Assert.Equal(book.id, Get<Book>("currentBook").id);
            Assert.Equal(book.chapters[0].pages[0].Plain, Reader.Text);
            // After restart the imported book is open again and appears as a second book in the
            // tree.
            Assert.Equal(2, Get<TreeView>("tree").Nodes.Count);
        }
    }
}
