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
        private readonly string config = Path.Combine(Path.GetTempPath(), "pbp-tests-" + Guid.NewGuid().ToString("N"));
        private ReaderForm form;

        public ReaderTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            form = Start();
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(config, true);
        }

        private static ReaderForm Start()
        {
            var started = new ReaderForm();
            started.Show();
            Application.DoEvents();
            return started;
        }

        private void Restart()
        {
            form.Dispose();
            form = Start();
        }

        private T Get<T>(string field)
        {
            return (T)typeof(ReaderForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private object Call(string method, params object[] args)
        {
            return typeof(ReaderForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private string StatePath { get { return Path.Combine(config, "Principles Before Personalities", "library-state.json"); } }
        private SavedState Saved { get { return new JavaScriptSerializer().Deserialize<SavedState>(File.ReadAllText(StatePath)); } }
        private string PageId { get { return Get<BookPage>("currentPage").id; } }
        private RichTextBox Reader { get { return Get<RichTextBox>("reader"); } }

        private static IEnumerable<Button> Buttons(Control root)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button) yield return (Button)c;
                foreach (var b in Buttons(c)) yield return b;
            }
        }

        // A colour dot by its pen name, or any other button by its text.
        private static void Click(Control root, string name)
        {
            Buttons(root).First(b => (b.Tag as string ?? b.Text) == name).PerformClick();
        }

        private void Click(string name) { Click(form, name); }

        // The reader's own mouse-up path takes the selection as the pending one.
        private void Select(int start, int length)
        {
            Reader.Select(start, length);
            Call("RememberSelection");
        }

        private IEnumerable<string> Marks()
        {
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
        public void FindNextWalksEveryMatchOfTheBookAndWrapsRound()
        {
            Get<TextBox>("searchBox").Text = "lantern";
            var found = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                Call("FindNext");
                found.Add(PageId + "@" + Reader.SelectionStart);
                Assert.Equal(7, Get<int>("pendingLength"));
            }
            var pages = Get<List<Book>>("books")[0].chapters.SelectMany(c => c.pages).ToList();
            string Match(string pageId, int nth)
            {
                string text = pages.Single(p => p.id == pageId).Plain;
                int pos = text.IndexOf("lantern");
                for (int n = 1; n < nth; n++) pos = text.IndexOf("lantern", pos + 1);
                return pageId + "@" + pos;
            }
            Assert.Equal(new[] { Match("page-1", 1), Match("page-1", 2), Match("page-3", 1), Match("page-1", 1) }, found);

            Get<TextBox>("searchBox").Text = "nowhere";
            Call("FindNext");
            Assert.Equal("page-1", PageId);
            Assert.Equal("No matches.", Get<Label>("statusLabel").Text);
        }
    }
}
