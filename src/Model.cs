/*
 * Plain data classes describe a library of books split into chapters and pages, plus the reader's
 * saved state: current place, highlights, page ribbons, sticky notes, user books and the chosen
 * pen. Annotations hold book and page ids as strings rather than object references. Pens turns a
 * pen name into a strong ink colour or a lighter note colour.
 */
using System.Collections.Generic;
using System.Drawing;

namespace PrinciplesBeforePersonalities
{
    public class Book
    {
        public string id;
        public string title;
        public string subtitle;
        public string note;
        public List<Chapter> chapters = new List<Chapter>();
    }

    public class Chapter
    {
        public string id;
        public string title;
        public string part;                 // nullable
        public List<BookPage> pages = new List<BookPage>();
    }

    public class BookPage
    {
        public string id;
        public string numberLabel;
        /// <summary>
        /// Plain joins these with two newlines, so ["ab", "cd"] gives "ab\n\ncd" and "cd" starts at
        /// offset 4; editing paragraphs or the separator shifts every stored highlight range for
        /// the page.
        /// </summary>
        public List<string> paragraphs = new List<string>();
        // Text the way it will be shown and searched: paragraphs joined by blank lines.
        public string Plain { get { return string.Join("\n\n", paragraphs ?? new List<string>()); } }
    }

    public class LibraryFile { public List<Book> books = new List<Book>(); }

    public class HighlightMark
    {
        public string id, bookId, pageId;
        public int start, end;      // character range in the page's Plain text
        public string color;        // yellow, amber, pink, green, blue
    }

    public class PageRibbon
    {
        public string id, bookId, pageId;
        public string color;
    }

    public class StickyNote
    {
        public string id, bookId, pageId;
        public string text;
        public string color;
        public double x, y, width, height;   // position on the page, in page coordinates
        public int z;                         // stacking order
    }

    public class ReadingPlace
    {
        public string bookId, pageId;
    }

    public class SavedState
    {
        /// <summary>
        /// No initializer, so this stays null until a place is assigned.
        /// </summary>
        public ReadingPlace place;
        public List<HighlightMark> highlights = new List<HighlightMark>();
        public List<PageRibbon> ribbons = new List<PageRibbon>();
        public List<Book> userBooks = new List<Book>();
        /// <summary>
        /// Starts as the first entry of Pens.Names.
        /// </summary>
        public string pen = "yellow";
        public List<StickyNote> notes = new List<StickyNote>();
    }

    public static class Pens
    {
        /// <summary>
        /// Ink and Note match the other four names explicitly, so any unlisted name, including null
        /// or a misspelling, falls through to the yellow default.
        /// </summary>
        public static readonly string[] Names = { "yellow", "amber", "pink", "green", "blue" };

        // Marker colour for text and ribbons.
        public static Color Ink(string name)
        {
            switch (name)
            {
                case "amber": return Color.FromArgb(255, 196, 110);
                case "pink":  return Color.FromArgb(255, 176, 204);
                case "green": return Color.FromArgb(168, 224, 160);
                case "blue":  return Color.FromArgb(160, 206, 255);
                default:      return Color.FromArgb(255, 244, 140);  // yellow
            }
        }

        // A light form of the same pen, for note backgrounds.
        public static Color Note(string name)
        {
            switch (name)
            {
                case "amber": return Color.FromArgb(255, 214, 140);
                case "pink":  return Color.FromArgb(255, 196, 214);
                case "green": return Color.FromArgb(196, 232, 176);
                case "blue":  return Color.FromArgb(186, 220, 255);
                default:      return Color.FromArgb(255, 242, 150);
            }
        }
    }
}
