/*
 * Edits one open Word package in place, putting text, pictures, tables and a header at bookmarks
 * of the body or on the page. Bookmarks are found by name, case-insensitively. Replace removes the
 * runs after a bookmark's start up to its matching end and inserts the new content right after the
 * start. Each picture becomes its own image part, referenced by relationship id. The pictureId
 * counter keeps picture ids distinct only within the one WordFiller that fills the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace DOCGEN.Generator
{
    // Fills a Word template. Its fields are bookmarks: a value replaces the text of the bookmark
    // named after the field (or the range from one bookmark to another).
    internal class WordFiller
    {
        /// <summary>
        /// Drawings are measured in EMU, 12700 per point, so 150 points are 1,905,000 EMU.
        /// </summary>
        private const long EmuPerPoint = 12700;
        private readonly MainDocumentPart main;
        private uint pictureId = 1;

        public WordFiller(WordprocessingDocument doc)
        {
            main = doc.MainDocumentPart;
        }

        private Body Body => main.Document.Body;

        /// <summary>
        /// Only the body is searched, and the first case-insensitive match wins.
        /// </summary>
        private BookmarkStart Start(string name) =>
            Body.Descendants<BookmarkStart>().FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

        private static Run TextRun(string text)
        {
            var run = new Run();
            // Line ends of any kind become Break elements within one run: "a\r\nb" gives Text a,
            // Break, Text b, and null gives one empty Text.
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) run.Append(new Break());
                // Preserve keeps leading and trailing spaces, which Word would otherwise drop.
                run.Append(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
            }
            return run;
        }

        // Replaces what stands between the start of bookmark `from` and the end of bookmark `to`.
        private bool Replace(string from, string to, OpenXmlElement content)
        {
            var start = Start(from);
            if (start == null) return false;
            // With no `to`, or a `to` that doesn't exist, the range ends at the bookmark's own
            // end.
            var endStart = string.IsNullOrEmpty(to) ? start : Start(to) ?? start;
            var end = Body.Descendants<BookmarkEnd>().FirstOrDefault(e => e.Id == endStart.Id);
            // Only siblings of the start are visited and only runs are removed, so bookmark ends
            // and other markup stay. When the end lies in another paragraph, the walk stops at the
            // end of the start's paragraph.
            for (var n = start.NextSibling(); n != null && n != end;)
            {
                var next = n.NextSibling();
                if (n is Run) n.Remove();
                n = next;
            }
            // The content goes right after the start, so it lies inside the bookmark for later
            // calls such as TableAt.
            start.InsertAfterSelf(content);
            return true;
        }

        public bool SetText(string bookmark, string value, string to = null) => Replace(bookmark, to, TextRun(value));

        public void ReplaceText(string search, string value)
        {
            if (string.IsNullOrEmpty(search)) return;
            // Matches only text inside a single Text element and only in the main part, not in
            // headers or footers; a null value removes the search text.
            foreach (var t in main.Document.Descendants<Text>().Where(t => t.Text.Contains(search)))
                t.Text = t.Text.Replace(search, value ?? "");
        }

        public void Header(string text)
        {
            // Every call adds another header part and another reference.
            var part = main.AddNewPart<HeaderPart>();
            part.Header = new Header(new Paragraph(TextRun(text)));
            // Uses the body's last section properties, creating them if missing; the reference is
            // put first, where the schema expects header references.
            var section = Body.Elements<SectionProperties>().LastOrDefault() ?? Body.AppendChild(new SectionProperties());
            section.PrependChild(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(part) });
        }

        // A picture in the text at the bookmark.
        public bool ImageAt(string bookmark, byte[] image, double widthPt, double heightPt) =>
            Replace(bookmark, null, new Run(Picture(image, widthPt, heightPt, null)));

        // A picture placed on the page at left/top (points).
        public void ImageOnPage(byte[] image, double leftPt, double topPt, double widthPt, double heightPt)
        {
            // Page-positioned pictures are anchored in the first paragraph, because their place
            // comes from the page offsets, not from that paragraph.
            var first = Body.Elements<Paragraph>().FirstOrDefault() ?? Body.PrependChild(new Paragraph());
            first.AppendChild(new Run(Picture(image, widthPt, heightPt, (leftPt, topPt))));
        }

        public bool TableAt(string bookmark, List<string> columns, List<List<string>> rows)
        {
            var start = Start(bookmark);
            if (start == null) return false;
            var border = new TableBorders(new TopBorder { Val = BorderValues.Single, Size = 4 }, new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });
            var table = new Table(new TableProperties(border));
            // The column names form the first row, and each cell holds one paragraph.
            foreach (var row in new[] { columns }.Concat(rows))
                table.Append(new TableRow(row.Select(c => new TableCell(new Paragraph(TextRun(c)))).ToArray()));
            // The bookmark text is cleared first. The table then follows the paragraph that holds
            // the bookmark, because a table can't sit inside a paragraph; First throws if the
            // bookmark is not in a paragraph.
            SetText(bookmark, "");
            start.Ancestors<Paragraph>().First().InsertAfterSelf(table);
            return true;
        }

        private Drawing Picture(byte[] image, double widthPt, double heightPt, (double left, double top)? position)
        {
            // A first byte of 0x89 means PNG; anything else is stored as JPEG.
            var part = main.AddImagePart(image.Length > 3 && image[0] == 0x89 ? ImagePartType.Png : ImagePartType.Jpeg);
            using (var s = new MemoryStream(image)) part.FeedData(s);
            string rel = main.GetIdOfPart(part);
            uint id = pictureId++;
            long cx = (long)(widthPt * EmuPerPoint), cy = (long)(heightPt * EmuPerPoint);
            var graphic = new A.Graphic(new A.GraphicData(
                new PIC.Picture(
                    new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = id, Name = "Bild" + id }, new PIC.NonVisualPictureDrawingProperties()),
                    new PIC.BlipFill(new A.Blip { Embed = rel }, new A.Stretch(new A.FillRectangle())),
                    new PIC.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }), new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
            { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" });
            var props = new DW.DocProperties { Id = id, Name = "Bild" + id };
            // Without a position, the picture is placed inline in the text flow.
            if (position == null)
                return new Drawing(new DW.Inline(new DW.Extent { Cx = cx, Cy = cy }, new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 }, props,
                    new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }), graphic)
                { DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0 });
            // With a position, the picture is an anchor without wrapping, offset from the page
            // edge; for example, left 72 points gives 914400 EMU.
            return new Drawing(new DW.Anchor(
                new DW.SimplePosition { X = 0, Y = 0 },
                new DW.HorizontalPosition(new DW.PositionOffset(((long)(position.Value.left * EmuPerPoint)).ToString())) { RelativeFrom = DW.HorizontalRelativePositionValues.Page },
                new DW.VerticalPosition(new DW.PositionOffset(((long)(position.Value.top * EmuPerPoint)).ToString())) { RelativeFrom = DW.VerticalRelativePositionValues.Page },
                new DW.Extent { Cx = cx, Cy = cy }, new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
                new DW.WrapNone(), props, new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }), graphic)
            {
                // RelativeHeight grows with id, so a later picture lies above an earlier one.
                DistanceFromTop = 0, DistanceFromBottom = 0, DistanceFromLeft = 0, DistanceFromRight = 0, SimplePos = false, RelativeHeight = 251658240 + id,
                BehindDoc = false, Locked = false, LayoutInCell = true, AllowOverlap = true
            });
        }
    }
}
