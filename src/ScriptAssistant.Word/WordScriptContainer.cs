/*
 * Builds a styled .docx script from presentation slide scripts with NPOI, and reads such a
 * document back into per-slide scripts. On the write path, WriteScript calls WriteSlideScripts,
 * which registers paragraph styles and, except for single-slide export, adds a footer, logo and
 * title block. It then lays out every slide as a table, as headed paragraphs with a bordered
 * thumbnail, or as a single-slide edit table. The read methods flatten body and table-cell
 * paragraphs and split them at slide-header paragraphs, relying on the same style ids that writing
 * assigned. Save writes the NPOI document, then patches word/settings.xml inside the saved zip.
 * Only the full constructor sets font properties.
 */
using BRIVIREN.PowerPoint.Rich;
using NPOI.OpenXmlFormats.Dml.WordProcessing;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ScriptAssistant.Documents;
using EvvaRex.PowerPoint;
using System.Text;
using System.Text.RegularExpressions;

namespace ScriptAssistant.Word
{
    public class WordScriptContainer : ScriptAssistant.Documents.IScriptContainer, IDisposable
    {
        /// <summary>
        /// Every transcript paragraph written through this style is what ReadSlideScripts and
        /// ReadSlideChanges collect as slide text; paragraphs in other styles are ignored there.
        /// </summary>
        public const string DefaultParagraphStyleId = "DefaultParagraph";
        private const string TitleStyleId = "Title";
        private const string FileHeaderStyleId = "FileHeader";
        private const string SectionHeaderStyleId = "SectionHeader";
        private const string SlideHeaderStyleId = "SlideHeader";
        private const string ThumbnailStyleId = "Thumbnail";
        /// <summary>
        /// Thumbnail pictures are named with this prefix plus the slide index when written, and
        /// ReadSlideScripts recognises a picture whose description starts with it.
        /// </summary>
        private const string ThumbnailPrefix = "ScriptAssistThumb";
        // Brand document styling. Orange is the accent/rule only.
        private const string BrandNavy = "143C5C";
        private const string BrandOrange = "F58220";
        private const string BrandGrey = "808080";
        private const string LogoResourceName = "ScriptAssistant.Word.Assets.ScriptAssistLogo.png";
        private const int EmusPerInch = 914400;
        /// <summary>
        /// The logo's drawing id; thumbnails use ThumbnailPictureId plus the slide index, so slide
        /// 0 gets 1000 and slide 5 gets 1005, never colliding with 999.
        /// </summary>
        private const uint LogoPictureId = 999;
        private const uint ThumbnailPictureId = 1000;
        /// <summary>
        /// Starts true, and only the full constructor overwrites it, so the document and path
        /// constructors leave it on.
        /// </summary>
        readonly bool _includeLogo = true;
        private readonly XWPFDocument _document;
        private readonly FontProperties _notesFontProperties;
        /// <summary>
        /// Not readonly: WriteSlideScripts replaces this and the slide-header properties with
        /// navy-on-band copies before any layout code reads them.
        /// </summary>
        private FontProperties _sectionHeaderFontProperties;
        private FontProperties _slideHeaderFontProperties;
        private readonly bool _showThumbnails;
        /// <summary>
        /// Thumbnail width in inches; it is multiplied by EmusPerInch for the picture and by 1440
        /// for twip table widths.
        /// </summary>
        private readonly float _thumbnailWidth;
        private readonly bool _addPageBreaks;
        private readonly ThumbnailLocationEnum _thumbnailLocation;
        private readonly ThumbnailAlignmentEnum _thumbnailAlignment;
        /// <summary>
        /// Gap in points drawn by AddThumbnailSpacer between a thumbnail and its transcript.
        /// </summary>
        private readonly int _thumbnailSpacingPoints;
        private readonly string? _customLogoPath;
        private readonly string? _authorName;

        public PrimaryOutputFormatEnum PrimaryOutputFormat { get; set; }

        /// <summary>
        /// Leaves every font property null, so a container built this way can read a document, but
        /// WriteSlideScripts throws on it.
        /// </summary>
        public WordScriptContainer(XWPFDocument document)
        {
            _document = document;
        }

        /// <summary>
        /// Wraps a fresh empty document, so every style, footer and table comes from
        /// WriteSlideScripts.
        /// </summary>
        public WordScriptContainer(FontProperties notesFontProperties, FontProperties sectionHeaderFontProperties, FontProperties slideHeaderFontProperties, bool showThumbnails, float thumbnailWidth, bool addPageBreaks, PrimaryOutputFormatEnum primaryOutputFormat, ThumbnailLocationEnum thumbnailLocation, ThumbnailAlignmentEnum thumbnailAlignment = ThumbnailAlignmentEnum.left, int thumbnailSpacingPoints = 6, bool includeLogo = true, string? customLogoPath = null, string? authorName = null) : this(new XWPFDocument())
        {
            _notesFontProperties = notesFontProperties;
            _sectionHeaderFontProperties = sectionHeaderFontProperties;
            _slideHeaderFontProperties = slideHeaderFontProperties;
            _showThumbnails = showThumbnails;
            _thumbnailWidth = thumbnailWidth;
            _addPageBreaks = addPageBreaks;
            PrimaryOutputFormat = primaryOutputFormat;
            _thumbnailLocation = thumbnailLocation;
            _thumbnailAlignment = thumbnailAlignment;
            _thumbnailSpacingPoints = thumbnailSpacingPoints;
            _includeLogo = includeLogo;
            _customLogoPath = customLogoPath;
            _authorName = authorName;
        }

        /// <summary>
        /// Loads an existing .docx for reading through the static Read helper.
        /// </summary>
        public WordScriptContainer(string path) : this(Read(path))
        {
        }

        private static XWPFDocument Read(string path)
        {
            using FileStream file = File.OpenRead(path);
            return new XWPFDocument(file);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The compatibility patch runs only after the using block has closed the file, because it
        /// reopens the same path as a zip archive.
        /// </summary>
        public void Save(string path)
        {
            using (FileStream file = File.Create(path))
            {
                _document.Write(file);
            }
            SetModernCompatibilityMode(path);
        }

        // Adds a compatibilityMode setting (15) to word/settings.xml when the saved document has none.
        private static void SetModernCompatibilityMode(string docxPath)
        {
            // Any failure while patching is swallowed, which leaves the file exactly as NPOI wrote
            // it.
            try
            {
                using ZipArchive zip = ZipFile.Open(docxPath, ZipArchiveMode.Update);
                // A package without word/settings.xml is left untouched.
                ZipArchiveEntry? settings = zip.GetEntry("word/settings.xml");
                if (settings == null)
                {
                    return;
                }
                string xml;
                using (StreamReader reader = new StreamReader(settings.Open()))
                {
                    xml = reader.ReadToEnd();
                }
                // An existing setting is kept as it is, so calling Save twice never adds a second
                // entry.
                if (xml.Contains("compatibilityMode"))
                {
                    return;
                }
                // The setting goes inside an existing compat element when there is one; otherwise
                // a new compat element is inserted just before the closing settings tag.
                if (xml.Contains("<w:compat>"))
                {
                    xml = xml.Replace("<w:compat>", "<w:compat><w:compatSetting w:name=\"compatibilityMode\" w:uri=\"http://schemas.microsoft.com/office/word\" w:val=\"15\"/>");
                }
                else if (xml.Contains("</w:settings>"))
                {
                    xml = xml.Replace("</w:settings>", "<w:compat><w:compatSetting w:name=\"compatibilityMode\" w:uri=\"http://schemas.microsoft.com/office/word\" w:val=\"15\"/></w:compat></w:settings>");
                }
                else
                {
                    return;
                }
                // The entry is deleted and recreated under the same name with the edited text,
                // rather than rewritten in place.
                settings.Delete();
                using StreamWriter writer = new StreamWriter(zip.CreateEntry("word/settings.xml").Open());
                writer.Write(xml);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The rich text covers only top-level body paragraphs; paragraphs inside table cells are
        /// not part of it.
        /// </summary>
        public IRichText AllText => new WordRichText(_document.Paragraphs);

        /// <summary>
        /// Turns already loaded bytes into the async thumbnail loader that SlideScript expects; the
        /// task is already complete, and a null array yields null.
        /// </summary>
        private static Func<Task<byte[]?>> Wrap(byte[]? thumb)
        {
            return () => Task.FromResult(thumb);
        }

        /// <summary>
        /// Lazily yields one SlideScript per slide-header paragraph, in document order, after
        /// collecting every paragraph into a list.
        /// </summary>
        private IEnumerable<SlideScript> ReadSlideScripts()
        {
            List<XWPFParagraph> paragraphs = new List<XWPFParagraph>();

            foreach (IBodyElement element in _document.BodyElements)
            {
                if (element is XWPFParagraph paragraph)
                {
                    paragraphs.Add(paragraph);
                }
                // Tables are walked row by row and cell by cell, so every paragraph inside them is read too.
                else if (element is XWPFTable table)
                {
                    foreach (XWPFTableRow row in table.Rows)
                    {
                        foreach (XWPFTableCell cell in row.GetTableCells())
                        {
                            foreach (XWPFParagraph p in cell.Paragraphs)
                            {
                                paragraphs.Add(p);
                            }
                        }
                    }
                }
            }

            // State of the slide being gathered; nothing is yielded until a header has set a slide
            // number.
            int? currentSlideNumber = null;
            string? currentFriendlyId = null;
            Func<Task<byte[]?>>? currentSlideThumbnail = null;
            List<XWPFParagraph> currentSlideParagraphs = new List<XWPFParagraph>();

            foreach (XWPFParagraph paragraph in paragraphs)
            {
                // A slide header closes the previous slide and starts a new one; transcript
                // paragraphs seen before the first header are dropped when the list is reset here.
                if (paragraph.Style == SlideHeaderStyleId)
                {
                    if (currentSlideNumber.HasValue)
                    {
                        // The yielded text wraps only the Default paragraphs gathered since the
                        // previous header, with blank lines kept.
                        yield return new SlideScript(currentSlideNumber.Value, currentSlideThumbnail, BlankLinePreservingRichText.Wrap(new WordRichText(currentSlideParagraphs)), null) { FriendlyId = currentFriendlyId };
                    }
                    // Both the thumbnail and the paragraph list are reset, so a slide never
                    // inherits the previous slide's picture.
                    currentSlideThumbnail = null;
                    currentSlideParagraphs = new List<XWPFParagraph>();
                    // Joins all runs of the header, for example "Slide 12" or "Slide 1.2".
                    string headerCollapsed = string.Concat(paragraph.Runs.Select(r => r.Text)).Trim();
                    // Every non-digit is stripped before parsing, so "Slide 1.2" becomes 12; a
                    // header with no digits leaves the previous slide number in place while still
                    // starting a new section.
                    if (int.TryParse(Regex.Replace(headerCollapsed, @"[^\d]", ""), out int slideNumber))
                    {
                        currentSlideNumber = slideNumber;
                    }
                    // The header is the slide's id as exported, which write-back and merging match on.
                    currentFriendlyId = headerCollapsed;
                }
                else if (paragraph.Style == ThumbnailStyleId)
                {
                    // Only the first picture whose description starts with the prefix is kept; its
                    // bytes are captured now, so the loader never touches the document later.
                    foreach (XWPFPicture picture in paragraph.Runs.SelectMany(r => r.GetEmbeddedPictures()))
                    {
                        if (picture.GetDescription().StartsWith(ThumbnailPrefix))
                        {
                            currentSlideThumbnail = Wrap(picture.GetPictureData().Data);
                            break;
                        }
                    }
                }
                else if (paragraph.Style == DefaultParagraphStyleId)
                {
                    // Paragraphs in any other style, such as section headers, the title or the
                    // file header, are skipped.
                    currentSlideParagraphs.Add(paragraph);
                }
            }

            // Flushes the last slide, which has no following header to trigger its yield.
            if (currentSlideNumber.HasValue)
            {
                yield return new SlideScript(currentSlideNumber.Value, currentSlideThumbnail, BlankLinePreservingRichText.Wrap(new WordRichText(currentSlideParagraphs)), null) { FriendlyId = currentFriendlyId };
            }
        }

        // Body paragraphs in document order, including those inside table cells.
        private IEnumerable<XWPFParagraph> FlattenParagraphs()
        {
            // The walk is lazy, so the document is traversed again each time the result is
            // enumerated.
            foreach (IBodyElement element in _document.BodyElements)
            {
                if (element is XWPFParagraph para)
                {
                    yield return para;
                    continue;
                }

                if (element is XWPFTable table)
                {
                    foreach (XWPFTableRow row in table.Rows)
                    {
                        foreach (XWPFTableCell cell in row.GetTableCells())
                        {
                            foreach (XWPFParagraph p in cell.Paragraphs)
                            {
                                yield return p;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>Matches the exported structural paragraph styles: slide header, section header, title,
        /// file header, and thumbnail.</summary>
        private static bool IsStructuralLabelStyle(string? style)
        {
            // A null style matches none of these ids, so unstyled paragraphs count as body text.
            return style == SlideHeaderStyleId || style == SectionHeaderStyleId
                || style == TitleStyleId || style == FileHeaderStyleId
                || style == ThumbnailStyleId;
        }

        /// <summary>Body transcript for single-slide edit (paragraph = line), with blank lines preserved.</summary>
        public IRichText ReadSingleSlideBody()
        {
            // Body-only: skip the structural-label styles (slide/section header, title, file header, thumbnail);
            // they are document labels, not speaker notes.
            List<XWPFParagraph> body = new();
            // Slide boundaries are ignored here: all non-label paragraphs of the whole document
            // form one body.
            foreach (XWPFParagraph p in FlattenParagraphs())
            {
                if (IsStructuralLabelStyle(p.Style))
                {
                    continue;
                }
                body.Add(p);
            }
            // A document holding only labels, or nothing at all, yields the shared empty rich text
            // rather than an empty wrapper.
            if (body.Count == 0)
            {
                return new SlideScript.EmptyRichText();
            }

            return BlankLinePreservingRichText.Wrap(new WordRichText(body));
        }

        /// <summary>
        /// Walks the document like <see cref="ReadSlideScripts"/> but, for each slide section, returns the
        /// answer as it stands (inserted tracked runs included) and as it was (deleted tracked runs
        /// re-included), so a transcript edit with a live Word tracked change can be measured against the original.
        /// </summary>
        public IEnumerable<WordSlideChange> ReadSlideChanges()
        {
            // Uses the same flattening as ReadSlideScripts, so table-cell paragraphs are included.
            List<XWPFParagraph> paragraphs = new();
            foreach (IBodyElement element in _document.BodyElements)
            {
                if (element is XWPFParagraph paragraph)
                {
                    paragraphs.Add(paragraph);
                }
                else if (element is XWPFTable table)
                {
                    foreach (XWPFTableRow row in table.Rows)
                    {
                        foreach (XWPFTableCell cell in row.GetTableCells())
                        {
                            foreach (XWPFParagraph p in cell.Paragraphs)
                            {
                                paragraphs.Add(p);
                            }
                        }
                    }
                }
            }

            // The two builders accumulate one slide's text at a time and are cleared at each
            // header.
            int? currentSlideNumber = null;
            string? stableId = null;
            StringBuilder accepted = new StringBuilder();
            StringBuilder original = new StringBuilder();

            // Only slide headers and Default paragraphs matter here; thumbnails and other labels
            // are passed over.
            foreach (XWPFParagraph paragraph in paragraphs)
            {
                if (paragraph.Style == SlideHeaderStyleId)
                {
                    if (currentSlideNumber.HasValue)
                    {
                        // The header text is passed as the stable id alongside the parsed number.
                        yield return new WordSlideChange(currentSlideNumber.Value, stableId, accepted.ToString(), original.ToString());
                    }
                    // Clearing happens after the yield, because the strings were already
                    // materialised by ToString.
                    accepted.Clear();
                    original.Clear();
                    stableId = string.Concat(paragraph.Runs.Select(r => r.Text)).Trim();
                    // Unlike ReadSlideScripts, a header without digits sets the number to null, so
                    // that section and its text are not yielded.
                    currentSlideNumber = int.TryParse(Regex.Replace(stableId, @"[^\d]", ""), out int slideNumber) ? slideNumber : null;
                }
                else if (paragraph.Style == DefaultParagraphStyleId)
                {
                    // Each transcript paragraph adds a newline to both sides, so the paragraph
                    // count stays equal between accepted and original text.
                    AppendAcceptedAndOriginal(paragraph, accepted, original);
                }
            }

            // Flushes the final slide section, provided its header held digits.
            if (currentSlideNumber.HasValue)
            {
                yield return new WordSlideChange(currentSlideNumber.Value, stableId, accepted.ToString(), original.ToString());
            }
        }

        /// <summary>Walks one transcript paragraph's children, appending to <paramref name="accepted"/>: its
        /// plain and inserted (<c>w:ins</c>) text, and to <paramref name="original"/>: its plain and
        /// deleted (<c>w:del</c>) text. Word keeps the superseded words in <c>w:del</c> until the user
        /// rejects the change, so this reconstructs both sides of the edit.</summary>
        private static void AppendAcceptedAndOriginal(XWPFParagraph para, StringBuilder accepted, StringBuilder original)
        {
            // Items and ItemsElementName are parallel lists: the element name at the same index
            // says whether a track-change item is an insertion or a deletion.
            var ctp = para.GetCTP();
            var items = ctp.Items;
            var names = ctp.ItemsElementName;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // If the name list is missing or shorter, the name is empty, so a track change at
                // that index adds to neither side.
                string name = (names != null && i < names.Count) ? names[i].ToString() : "";

                // A plain run goes to both sides. For example, plain "Hello ", ins "world" and del
                // "there" give accepted "Hello world" and original "Hello there".
                if (item is CT_R rPlain) { string t = JoinT(rPlain); accepted.Append(t); original.Append(t); continue; }

                // Any child that is neither a plain run nor a run track change, such as a
                // bookmark, adds nothing to either side.
                if (item is CT_RunTrackChange track)
                {
                    foreach (CT_R r in track.GetRList())
                    {
                        // Inserted runs hold ordinary text elements, while deleted runs keep their
                        // words in delText elements, so each side needs its own joiner.
                        if (name == "ins") accepted.Append(JoinT(r));
                        else if (name == "del") original.Append(JoinDel(r));
                    }
                }
            }
            // The newline is added even for an empty paragraph, so blank lines survive in both
            // strings.
            accepted.Append('\n');
            original.Append('\n');
        }

        /// <summary>
        /// Concatenates every text element of the run; a run with none yields an empty string.
        /// </summary>
        private static string JoinT(CT_R r) => string.Concat(r.GetTList().Select(t => t.Value));
        private static string JoinDel(CT_R r) => string.Concat(r.GetDelTextList().Select(t => t.Value));

        /// <summary>
        /// Writes styles, the optional header block and every slide into the in-memory document;
        /// nothing reaches disk until Save.
        /// </summary>
        private async Task WriteSlideScripts(PresentationScript script)
        {
            // These null checks fail when the container came from the document or path
            // constructor.
            if (_sectionHeaderFontProperties is null)
            {
                throw new Exception("_sectionHeaderFontProperties has not been set");
            }
            if (_slideHeaderFontProperties is null)
            {
                throw new Exception("_slideHeaderFontProperties has not been set");
            }
            if (_notesFontProperties is null)
            {
                throw new Exception("_notesFontProperties has not been set");
            }

            // Section and slide labels use navy text on a light band.
            _sectionHeaderFontProperties = new FontProperties(_sectionHeaderFontProperties.Name, _sectionHeaderFontProperties.Size, System.Drawing.ColorTranslator.FromHtml("#" + BrandNavy), System.Drawing.ColorTranslator.FromHtml("#EAF0F6"), false);
            // Both header property sets are rebuilt with the same navy text and light band colour,
            // keeping only the caller's font name and size.
            _slideHeaderFontProperties = new FontProperties(_slideHeaderFontProperties.Name, _slideHeaderFontProperties.Size, System.Drawing.ColorTranslator.FromHtml("#" + BrandNavy), System.Drawing.ColorTranslator.FromHtml("#EAF0F6"), false);

            // Title, file-header and default styles are registered for every format; the section,
            // slide and thumbnail styles are registered later by the format writers.
            AddStyleToDocument(TitleStyleId, fontProperties: new FontProperties("Calibri Light", 14, BrandNavy, null), lineSpacingMultiplier: 1, paragraphSpacingPoints: 6);
            // Size / 2 uses integer division, so an 11pt notes font gives 5pt of space after,
            // which is 100 twips.
            AddStyleToDocument(FileHeaderStyleId, fontProperties: _notesFontProperties, paragraphSpacingPoints: _notesFontProperties.Size / 2);
            AddStyleToDocument(DefaultParagraphStyleId, fontProperties: _notesFontProperties, lineSpacingMultiplier: 1, paragraphSpacingPoints: 0);

            // Slides are written in list order, and slideIndex counts from 0 in that order.
            List<SlideScript> slideScripts = script.SlideScripts;

            using WordRichTextBuilder builder = new WordRichTextBuilder(_document, _notesFontProperties);

            // Single-slide export gets no footer, section properties, logo, title or timestamp; it
            // produces only the edit table.
            if (PrimaryOutputFormat != PrimaryOutputFormatEnum.exportSingleSlide)
            {
                // The timestamp is stored on the script as well as printed.
                script.ExportedTimestamp = DateTime.Now;

                // Page footer (every page): credit left, copyright centre, page number right, under an orange rule.
                CT_Ftr footer = new CT_Ftr();
                // The footer is built as raw XML: one paragraph with a top border, a centre tab
                // stop and a right tab stop.
                CT_P footerParagraph = footer.AddNewP();
                CT_PPr footerProperties = footerParagraph.AddNewPPr();
                CT_Border footerTopBorder = footerProperties.AddNewPBdr().AddNewTop();
                // sz is in eighths of a point, so 8 draws a 1pt rule, and space puts 6pt between
                // the rule and the text.
                footerTopBorder.val = ST_Border.single;
                footerTopBorder.sz = 8;
                footerTopBorder.space = 6;
                footerTopBorder.color = BrandOrange;
                CT_Tabs footerTabs = footerProperties.AddNewTabs();
                CT_TabStop centerTab = footerTabs.AddNewTab();
                centerTab.val = ST_TabJc.center;
                centerTab.pos = "4680";
                CT_TabStop rightTab = footerTabs.AddNewTab();
                rightTab.val = ST_TabJc.right;
                rightTab.pos = "9360";
                AddFooterText(footerParagraph, "Created with ", BrandGrey);
                AddFooterText(footerParagraph, "ScriptAssist™", BrandNavy);
                footerParagraph.AddNewR().AddNewTab();
                AddFooterText(footerParagraph, $"© {DateTime.Now.Year} EvvaRex Inc.", BrandGrey);
                footerParagraph.AddNewR().AddNewTab();
                AddFooterText(footerParagraph, "Page\u00A0", BrandGrey);
                // The page number is a complex field: a begin marker, the PAGE instruction, a
                // separator, a cached result and an end marker, in that order. Word replaces the
                // cached "1" with each page's number.
                AddFooterFieldRun(footerParagraph, ST_FldCharType.begin);
                CT_R fieldRun = footerParagraph.AddNewR();
                StyleFooterRun(fieldRun, BrandGrey);
                fieldRun.AddNewInstrText().Value = " PAGE ";
                AddFooterFieldRun(footerParagraph, ST_FldCharType.separate);
                AddFooterText(footerParagraph, "1", BrandGrey);
                AddFooterFieldRun(footerParagraph, ST_FldCharType.end);

                // The new footer part is numbered one past the existing footers, and its
                // relationship id is what the section's footer reference points to.
                XWPFFooter footerPart = (XWPFFooter)_document.CreateRelationship(XWPFRelation.FOOTER, XWPFFactory.GetInstance(), _document.FooterList.Count + 1);
                footerPart.SetHeaderFooter(footer);
                // A new section-properties element replaces any existing one, so the margins are set in full here.
                CT_SectPr sectionProperties = _document.Document.body.sectPr = new CT_SectPr();
                CT_HdrFtrRef footerReference = sectionProperties.AddNewFooterReference();
                footerReference.type = ST_HdrFtr.@default;
                footerReference.id = footerPart.GetPackageRelationship().Id;
                // All four margins are 1440 twips (1 inch), with the header 720 twips (0.5 inch)
                // from the page edge.
                CT_PageMar pageMargins = new CT_PageMar() { top = 1440, right = 1440, bottom = 1440, left = 1440, header = 720 };
                sectionProperties.pgMar = pageMargins;
                pageMargins.footer = 432;   // 0.3"

                if (_includeLogo)
                {
                    AddLogo(builder);
                }

                // The title paragraph shows the export file name in bold under a 1.5pt orange
                // bottom rule (12 eighths of a point).
                XWPFParagraph exportedDocxFileNameParagraph = builder.BeginParagraph();
                exportedDocxFileNameParagraph.Style = TitleStyleId;
                XWPFRun exportedDocxFileNameRun = exportedDocxFileNameParagraph.CreateRun();
                exportedDocxFileNameRun.IsBold = true;
                exportedDocxFileNameRun.AppendText(script.ExportedDocxFileName);
                AddBottomBorder(exportedDocxFileNameParagraph, BrandOrange, 12);

                XWPFParagraph exportedTimestampParagraph = builder.BeginParagraph();
                exportedTimestampParagraph.Style = FileHeaderStyleId;
                XWPFRun exportedTimestampRun = exportedTimestampParagraph.CreateRun();
                // The format is applied with the current culture, so month names and the AM/PM
                // designator follow it.
                string timestampLine = $"Created {script.ExportedTimestamp:MMM d, yyyy · h:mm tt}";
                // Optional attribution on the created-by line; omitted when unset.
                if (!string.IsNullOrWhiteSpace(_authorName))
                {
                    // The author name is trimmed, so "  Ana " is printed as "by Ana".
                    timestampLine += " by " + _authorName.Trim();
                }
                exportedTimestampRun.AppendText(timestampLine);
                exportedTimestampRun.FontSize = 9;
                exportedTimestampRun.SetColor(BrandGrey);
            }

            // currSection starts empty, so the first slide with any non-empty section name opens a
            // banner or section header.
            int slideIndex = 0;
            string currSection = "";
            foreach (SlideScript slideScript in slideScripts)
            {
                // For example, section names "Intro", "Intro", "Body" give true, false, true. A
                // slide with no section name never starts a section, but it resets currSection, so
                // a following named slide starts one again.
                bool isNewSection = !string.IsNullOrEmpty(slideScript.SectionName) && slideScript.SectionName != currSection;
                currSection = slideScript.SectionName;
                // Every slide goes through one format writer chosen by PrimaryOutputFormat; an
                // unlisted value throws before anything is written for that slide.
                if (PrimaryOutputFormat == PrimaryOutputFormatEnum.table)
                {
                    await OutputTableFormat(builder, slideScript, slideIndex, isNewSection, script.AspectRatio);
                }
                else if (PrimaryOutputFormat == PrimaryOutputFormatEnum.thumbnailLocation)
                {
                    await OutputThumbnailLocationFormat(builder, slideScript, slideIndex, isNewSection, script.AspectRatio);
                }
                else if (PrimaryOutputFormat == PrimaryOutputFormatEnum.exportSingleSlide)
                {
                    OutputSingleSlideFormat(builder, slideScript, slideIndex);
                }
                else
                {
                    throw new NotImplementedException("PrimaryOutputFormatEnum not handled.");
                }
                slideIndex++;
            }
        }

        /// <summary>Reads the embedded logo PNG, or null when it is missing or unreadable.</summary>
        private static byte[]? LoadEmbeddedLogo()
        {
            try
            {
                using Stream? stream = typeof(WordScriptContainer).Assembly.GetManifestResourceStream(LogoResourceName);
                // A missing resource yields null, and AddLogo then skips the logo.
                if (stream is null)
                {
                    return null;
                }
                using MemoryStream memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Draws either the custom logo file or the embedded logo in its own paragraph at the top
        /// of the document; any failure leaves the document without a logo.
        /// </summary>
        void AddLogo(WordRichTextBuilder builder)
        {
            try
            {
                byte[]? data;
                int pictureType;
                double aspectRatio;
                string pictureName;
                // A non-blank custom path always takes precedence, and a custom file that fails
                // any check means no logo at all, not the embedded one.
                if (!string.IsNullOrWhiteSpace(_customLogoPath))
                {
                    // A missing custom logo file skips the logo so the export still succeeds.
                    if (!File.Exists(_customLogoPath))
                    {
                        return;
                    }
                    // Files over 10 MB are skipped.
                    if (new FileInfo(_customLogoPath!).Length > LogoImage.MaxBytes)
                    {
                        return;
                    }
                    data = File.ReadAllBytes(_customLogoPath!);
                    // The pixel size is needed only for the aspect ratio; zero or negative
                    // dimensions are treated as unreadable.
                    if (!TryGetImageSize(data, out int width, out int height) || width <= 0 || height <= 0)
                    {
                        return; // not an image / unsupported format — skip rather than fail the export
                    }
                    // For example, a 400 × 100 image gives a ratio of 4.
                    aspectRatio = (double)width / height;
                    pictureType = PicTypeFromExtension(_customLogoPath!);
                    pictureName = Path.GetFileName(_customLogoPath!);
                }
                else
                {
                    data = LoadEmbeddedLogo();
                    if (data is null)
                    {
                        return;
                    }
                    // Width/height of the embedded logo.
                    aspectRatio = 3.9906103286384975;
                    pictureType = (int)PictureType.PNG;
                    pictureName = "ScriptAssistLogo.png";
                }
                // Logo fits within 1.7" x 0.6", keeping its aspect ratio.
                const double maxWidthInches = 1.7;
                const double maxHeightInches = 0.6;
                // The logo starts at the full 1.7 inch width; a ratio of 4 gives a height of 0.425
                // inch, within the limit.
                double widthInches = maxWidthInches;
                double heightInches = widthInches / aspectRatio;
                // A narrower logo is clamped by height instead: a ratio of 2 would be 0.85 inch
                // tall, so it becomes 0.6 × 1.2 inches.
                if (heightInches > maxHeightInches)
                {
                    heightInches = maxHeightInches;
                    widthInches = maxHeightInches * aspectRatio;
                }
                // The inches are converted to EMUs, for example 1.7 × 914400 = 1554480.
                int emuWidth = (int)Math.Round(EmusPerInch * widthInches);
                int emuHeight = (int)Math.Round(EmusPerInch * heightInches);
                XWPFParagraph logoParagraph = builder.BeginParagraph();
                logoParagraph.Style = FileHeaderStyleId; // a file label, not script text of slide 1
                XWPFRun run = logoParagraph.CreateRun();
                using (MemoryStream imageStream = new MemoryStream(data))
                {
                    run.AddPicture(imageStream, pictureType, pictureName, emuWidth, emuHeight);
                }
                // Distinct non-zero drawing id for the logo.
                CT_Drawing drawing = (CT_Drawing)run.GetCTR().Items[0];
                // The run was just created with only the picture, so its first item is that
                // picture's drawing.
                drawing.inline[0].docPr.id = LogoPictureId;
            }
            catch
            {
                // Any decode/geometry issue -> skip logo; export must still succeed.
            }
        }

        /// <summary>Pixel dimensions of an image, read with ImageSharp; false when the data is not a readable image.</summary>
        private static bool TryGetImageSize(byte[] data, out int width, out int height)
        {
            // The outputs are zeroed first, so both stay 0 on every false return.
            width = height = 0;
            try
            {
                using MemoryStream ms = new MemoryStream(data);
                var info = SixLabors.ImageSharp.Image.Identify(ms);
                if (info is null)
                {
                    return false;
                }
                width = info.Width;
                height = info.Height;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Maps common logo file extensions to NPOI picture types (default PNG).</summary>
        private static int PicTypeFromExtension(string path)
        {
            // Matching is case-insensitive, and an unknown or missing extension such as ".webp"
            // falls back to PNG.
            string extension = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
            return extension switch
            {
                ".jpg" or ".jpeg" => (int)PictureType.JPEG,
                ".gif" => (int)PictureType.GIF,
                ".bmp" => (int)PictureType.BMP,
                ".tif" or ".tiff" => (int)PictureType.TIFF,
                _ => (int)PictureType.PNG,
            };
        }

        // Paragraph bottom border, used as the orange rule under the title.
        private static void AddBottomBorder(XWPFParagraph paragraph, string colorHex, int sizeEighthsPt)
        {
            // Existing paragraph properties and borders are reused, so other border sides and
            // settings survive.
            CT_P ct = paragraph.GetCTP();
            CT_PPr props = ct.pPr ?? ct.AddNewPPr();
            CT_PBdr borders = props.pBdr ?? props.AddNewPBdr();
            CT_Border bottom = borders.bottom ?? borders.AddNewBottom();
            bottom.val = ST_Border.single;
            // sz is in eighths of a point: 12 draws a 1.5pt line.
            bottom.sz = (ulong)sizeEighthsPt;
            bottom.space = 2;
            bottom.color = colorHex;
        }

        // Coloured left edge on a whole table cell.
        private static void AddCellLeftBorder(CT_TcPr tcPr, string colorHex, int sizeEighthsPt)
        {
            // Reuses the cell's border set if present, and replaces only its left edge.
            CT_TcBorders borders = tcPr.tcBorders ?? tcPr.AddNewTcBorders();
            CT_Border leftEdge = new CT_Border();
            leftEdge.val = ST_Border.single;
            leftEdge.sz = (ulong)sizeEighthsPt;
            leftEdge.space = 0;
            leftEdge.color = colorHex;
            borders.left = leftEdge;
        }

        // Rotated slide-label cell: vertical text, navy left accent, shaded band, and a width scaled to the label font size.
        private void ConfigureVerticalSlideNumberCell(XWPFTableCell cell)
        {
            // Creates new cell properties, so it expects a fresh cell without any.
            CT_TcPr tcPr = cell.GetCTTc().AddNewTcPr();
            // btLr runs the text bottom to top, so the slide label reads upward along the row.
            tcPr.textDirection = new CT_TextDirection() { val = ST_TextDirection.btLr };
            tcPr.vAlign = new CT_VerticalJc() { val = ST_VerticalJc.top };
            AddCellLeftBorder(tcPr, BrandNavy, 24);
            CT_Shd labelShd = tcPr.AddNewShd();
            labelShd.val = ST_Shd.clear;
            labelShd.fill = _slideHeaderFontProperties.BackgroundColor;
            // With a 12pt label, round(12 × 1.7 × 20) = 408 twips; adding 240 and 60 gives a cell
            // width of 708 twips.
            int labelFittedWidth = (int)System.Math.Round(_slideHeaderFontProperties.Size * 1.7 * 20);
            CT_TblWidth labelCellWidth = tcPr.AddNewTcW();
            labelCellWidth.type = ST_TblWidth.dxa;
            // The fixed 12 × 20 + 60 twips is added on top of the font-scaled width.
            labelCellWidth.w = (labelFittedWidth + 12 * 20 + 60).ToString();
        }

        // Font-size-scaled inset around the rotated slide label, in twips.
        private int VerticalLabelIndent { get => _slideHeaderFontProperties.Size * 20; }

        private void IndentVerticalLabel(XWPFParagraph paragraph)
        {
            // For a 12pt slide-header font, both indents are 240 twips.
            string indent = VerticalLabelIndent.ToString();
            CT_P ct = paragraph.GetCTP();
            CT_PPr props = ct.pPr ?? ct.AddNewPPr();
            CT_Ind ind = props.ind ?? props.AddNewInd();
            ind.left = indent;
            ind.right = indent;
        }

        // Row height sized from the label's character count and the label font size, plus the inset on both ends,
        // so the rotated slide label fits along the row.
        private void SetSlideRowMinHeight(XWPFTableRow row, string? label)
        {
            // One glyph advance (0.62 of the font size) budgeted per character.
            int fontSize = _slideHeaderFontProperties.Size;
            // With a 12pt font, round(12 × 0.62 × 20) = 149 twips are budgeted per character.
            int minGlyphHeight = (int)System.Math.Round(fontSize * 0.62 * 20);
            // For "Slide 3" (7 characters) at 12pt: max(1200, 7 × 149 + 288) = 1331, plus 2 × 240
            // gives 1811 twips. A null label falls back to the 1200 floor plus the insets.
            int requiredHeight = System.Math.Max(fontSize * 100, (label?.Length ?? 0) * minGlyphHeight + fontSize * 24) + 2 * VerticalLabelIndent;
            CT_Row ct = row.GetCTRow();
            CT_TrPr trPr = ct.trPr ?? ct.AddNewTrPr();
            // Reuses the first existing height element, so calling this again updates it instead
            // of adding another.
            CT_Height minHeight = trPr.SizeOfTrHeightArray() > 0 ? trPr.GetTrHeightArray(0) : trPr.AddNewTrHeight();
            minHeight.val = (ulong)requiredHeight;
            // atLeast lets the row grow taller for longer transcripts; the value is only a
            // minimum.
            minHeight.hRule = ST_HeightRule.atLeast;
        }

        // Footer runs: 8pt Calibri in the given colour.
        private static void StyleFooterRun(CT_R run, string colorHex)
        {
            // New run properties are added on every call, so each run must be fresh.
            CT_RPr rPr = run.AddNewRPr();
            // 16 half-points make the 8pt size.
            rPr.AddNewSz().val = 16;
            rPr.AddNewColor().val = colorHex;
            CT_Fonts rFonts = rPr.AddNewRFonts();
            rFonts.ascii = "Calibri";
            rFonts.hAnsi = "Calibri";
        }

        private static void AddFooterText(CT_P paragraph, string text, string colorHex)
        {
            CT_R run = paragraph.AddNewR();
            StyleFooterRun(run, colorHex);
            CT_Text footerText = run.AddNewT();
            // Preserve keeps the trailing spaces, for example in "Created " and "Page ", which
            // Word would otherwise trim.
            footerText.space = "preserve";
            footerText.Value = text;
        }

        // A fldChar run (PAGE field delimiters in the footer).
        private static void AddFooterFieldRun(CT_P paragraph, ST_FldCharType type)
        {
            CT_R run = paragraph.AddNewR();
            StyleFooterRun(run, BrandGrey);
            // Field markers get the same grey styling as the text, so the page number keeps that
            // formatting.
            run.AddNewFldChar().fldCharType = type;
        }

        /// <summary>
        /// Lays out one slide as its own table: an optional banner row spanning all columns, then
        /// one row holding the rotated label, an optional thumbnail, and the transcript in the last
        /// cell.
        /// </summary>
        private async Task OutputTableFormat(WordRichTextBuilder builder, SlideScript slideScript, int slideIndex, bool isNewSection, double? thumbnailAspectRatio)
        {
            // Styles are registered only while the first slide is written, so they exist once
            // before any slide uses them.
            if (slideIndex == 0)
            {
                AddStyleToDocument(SectionHeaderStyleId, fontProperties: _sectionHeaderFontProperties, lineSpacingMultiplier: 1, paragraphSpacingPoints: 0);
                AddStyleToDocument(SlideHeaderStyleId, fontProperties: _slideHeaderFontProperties, lineSpacingMultiplier: 1, paragraphSpacingPoints: 0);
                AddStyleToDocument(ThumbnailStyleId, paragraphSpacingPoints: 0);
            }

            // The thumbnail column only exists when thumbnails are on.
            int columnCount = _showThumbnails ? 3 : 2;

            XWPFParagraph assetParagraph;
            XWPFTableCell cell;
            // The table starts with one row of columnCount cells, which becomes the content row.
            XWPFTable table = _document.CreateTable(1, columnCount);
            table.SetCellMargins(120, 120, 120, 120);

            // With page breaks on, every slide gets a banner, even one continuing its section, and
            // a slide without a section name gets an empty banner.
            bool renderBanner = isNewSection || _addPageBreaks;

            XWPFTableRow row;
            if (renderBanner)
            {
                // The banner row is inserted above the content row, and its single cell spans all
                // columns through gridSpan.
                row = table.InsertNewTableRow(0);
                cell = row.AddNewTableCell();
                CT_TcPr bannerTcPr = cell.GetCTTc().AddNewTcPr();
                bannerTcPr.AddNewGridspan().val = columnCount.ToString();
                bannerTcPr.AddNewTcW().type = ST_TblWidth.nil;
                cell.SetColor(_sectionHeaderFontProperties.BackgroundColor);
                // Navy accent on the banner's left edge.
                AddCellLeftBorder(bannerTcPr, BrandNavy, 24);
                builder.BeginTableCell(cell);

                assetParagraph = builder.BeginParagraph();
                assetParagraph.Style = SectionHeaderStyleId;
                // The break sits on the banner when there is one, so the banner and its slide
                // start the new page together; the first slide never breaks.
                assetParagraph.IsPageBreak = _addPageBreaks && slideIndex != 0;
                assetParagraph.CreateRun().AppendText(slideScript.SectionName ?? "");
                builder.EndParagraph();
                builder.EndTableCell();
            }

            // The content row moves to index 1 once a banner has been inserted above it.
            row = table.GetRow(renderBanner ? 1 : 0);
            SetSlideRowMinHeight(row, slideScript.FriendlyId);

            cell = row.GetCell(0);
            ConfigureVerticalSlideNumberCell(cell);
            builder.BeginTableCell(cell);

            assetParagraph = builder.BeginParagraph();
            // Without a banner, the break goes on the slide label instead; the two conditions
            // never both set a break.
            assetParagraph.IsPageBreak = !renderBanner && _addPageBreaks && slideIndex != 0;
            assetParagraph.Style = SlideHeaderStyleId;
            assetParagraph.Alignment = ParagraphAlignment.RIGHT;
            IndentVerticalLabel(assetParagraph);
            assetParagraph.CreateRun().AppendText(slideScript.FriendlyId);
            builder.EndParagraph();
            builder.EndTableCell();

            // When thumbnails are on but this slide has none, the middle cell stays empty.
            if (_showThumbnails && slideScript.Thumbnail != null)
            {
                if (_thumbnailWidth <= 0f)
                {
                    throw new ArgumentOutOfRangeException("Thumbnail width cannot be 0 or less.");
                }

                // A nil cell width leaves this column's width to the table layout.
                cell = row.GetCell(1);
                cell.GetCTTc().AddNewTcPr().AddNewTcW().type = ST_TblWidth.nil;
                builder.BeginTableCell(cell);

                assetParagraph = builder.BeginParagraph();
                assetParagraph.Style = ThumbnailStyleId;
                await AddThumbnailRun(assetParagraph, slideScript, slideIndex, thumbnailAspectRatio);
                builder.EndParagraph();
                builder.EndTableCell();
            }

            // The transcript always lands in the last column, which is index 2 with thumbnails and
            // index 1 without.
            cell = row.GetCell(columnCount - 1);
            builder.BeginTableCell(cell);
            // The slide's rich text writes its own paragraphs into the cell through the builder.
            slideScript.ScriptText.Write(builder);
            builder.EndTableCell();
        }

        /// <summary>Single-slide edit table: a section banner spanning both columns, then one row holding the
        /// rotated slide label cell and the transcript cell.
        /// </summary>
        private void OutputSingleSlideFormat(WordRichTextBuilder builder, SlideScript slideScript, int slideIndex)
        {
            // These styles are registered on every call rather than only for the first slide.
            AddStyleToDocument(SectionHeaderStyleId, fontProperties: _sectionHeaderFontProperties, lineSpacingMultiplier: 1, paragraphSpacingPoints: 0);
            AddStyleToDocument(SlideHeaderStyleId, fontProperties: _slideHeaderFontProperties, lineSpacingMultiplier: 1, paragraphSpacingPoints: 0);

            const int columnCount = 2;   // slide-label column + spoken-transcript column (banner spans both)

            string scriptAssistSectionLabel = slideScript.SectionName ?? "";

            XWPFParagraph scriptAssistHeaderParagraph;
            XWPFTableCell scriptAssistHeaderCell;
            // The banner row is inserted at index 0, which pushes the created row to index 1, the
            // content row read below.
            XWPFTable scriptAssistHeaderTable = _document.CreateTable(1, columnCount);
            scriptAssistHeaderTable.Width = 5000;
            scriptAssistHeaderTable.SetCellMargins(120, 120, 120, 120);
            scriptAssistHeaderCell = scriptAssistHeaderTable.InsertNewTableRow(0).AddNewTableCell();
            CT_TcPr scriptAssistHeaderTcPr = scriptAssistHeaderCell.GetCTTc().AddNewTcPr();
            scriptAssistHeaderTcPr.AddNewGridspan().val = columnCount.ToString();
            scriptAssistHeaderTcPr.AddNewTcW().type = ST_TblWidth.nil;
            scriptAssistHeaderCell.SetColor(_sectionHeaderFontProperties.BackgroundColor);
            builder.BeginTableCell(scriptAssistHeaderCell);
            scriptAssistHeaderParagraph = builder.BeginParagraph();
            scriptAssistHeaderParagraph.Style = SectionHeaderStyleId;
            scriptAssistHeaderParagraph.CreateRun().AppendText(scriptAssistSectionLabel);
            builder.EndParagraph();
            builder.EndTableCell();

            // Index 1 is the original two-cell row, now below the banner.
            XWPFTableRow scriptAssistContentRow = scriptAssistHeaderTable.GetRow(1);
            SetSlideRowMinHeight(scriptAssistContentRow, slideScript.FriendlyId);

            XWPFTableCell scriptAssistSlideNumberCell = scriptAssistContentRow.GetCell(0);
            ConfigureVerticalSlideNumberCell(scriptAssistSlideNumberCell);
            builder.BeginTableCell(scriptAssistSlideNumberCell);
            scriptAssistHeaderParagraph = builder.BeginParagraph();
            scriptAssistHeaderParagraph.Style = SlideHeaderStyleId;
            scriptAssistHeaderParagraph.Alignment = ParagraphAlignment.RIGHT;
            IndentVerticalLabel(scriptAssistHeaderParagraph);
            scriptAssistHeaderParagraph.CreateRun().AppendText(slideScript.FriendlyId);
            builder.EndParagraph();
            builder.EndTableCell();

            // columnCount - 1 picks the transcript cell, index 1.
            XWPFTableCell scriptAssistSpokenTextCell = scriptAssistContentRow.GetCell(columnCount - 1);
            builder.BeginTableCell(scriptAssistSpokenTextCell);
            slideScript.ScriptText.Write(builder);
            builder.EndTableCell();
        }

        /// <summary>
        /// Writes one slide as plain paragraphs: an optional section header, the slide header, then
        /// the transcript and the bordered thumbnail in the order set by the thumbnail location.
        /// </summary>
        private async Task OutputThumbnailLocationFormat(WordRichTextBuilder builder, SlideScript slideScript, int slideIndex, bool isNewSection, double? thumbnailAspectRatio)
        {
            if (slideIndex == 0)
            {
                // Section and slide headers get outline levels 0 and 1.
                AddStyleToDocument(SectionHeaderStyleId, 0, _sectionHeaderFontProperties, lineSpacingMultiplier: 1, paragraphSpacingPoints: 0);
                AddStyleToDocument(SlideHeaderStyleId, 1, _slideHeaderFontProperties, lineSpacingMultiplier: 1, paragraphSpacingPoints: 3);
                AddStyleToDocument(ThumbnailStyleId, paragraphSpacingPoints: 3);
            }

            // A section header appears only when the section changes, and it carries the page
            // break for that slide.
            if (isNewSection)
            {
                XWPFParagraph sectionHeaderParagraph = builder.BeginParagraph();
                sectionHeaderParagraph.Style = SectionHeaderStyleId;
                sectionHeaderParagraph.IsPageBreak = _addPageBreaks && slideIndex != 0;
                sectionHeaderParagraph.CreateRun().AppendText(slideScript.SectionName);
            }

            XWPFParagraph slideHeaderParagraph = builder.BeginParagraph();
            slideHeaderParagraph.Style = SlideHeaderStyleId;
            // The slide header takes the break only when no section header just took it, so a
            // slide never breaks twice.
            slideHeaderParagraph.IsPageBreak = _addPageBreaks && !isNewSection && slideIndex != 0;
            slideHeaderParagraph.CreateRun().AppendText(slideScript.FriendlyId);

            // With the thumbnail below, the order is text, spacer, thumbnail; with it above, the
            // order is thumbnail, spacer, text.
            if (_thumbnailLocation == ThumbnailLocationEnum.below)
            {
                slideScript.ScriptText.Write(builder);
            }

            if (_showThumbnails && slideScript.Thumbnail != null)
            {
                if (_thumbnailWidth <= 0f)
                {
                    throw new ArgumentOutOfRangeException("Thumbnail width cannot be 0 or less.");
                }

                // The spacer always sits between the thumbnail and the text, on whichever side the
                // text is.
                if (_thumbnailLocation == ThumbnailLocationEnum.below)
                {
                    AddThumbnailSpacer(builder);
                }
                await AddBorderedThumbnail(builder, slideScript, slideIndex, thumbnailAspectRatio);
                if (_thumbnailLocation == ThumbnailLocationEnum.above)
                {
                    AddThumbnailSpacer(builder);
                }
            }

            if (_thumbnailLocation == ThumbnailLocationEnum.above)
            {
                slideScript.ScriptText.Write(builder);
            }
        }

        private async Task AddThumbnailRun(XWPFParagraph paragraph, SlideScript slideScript, int slideIndex, double? thumbnailAspectRatio)
        {
            // Awaits the slide's loader; Thumbnail is known to be non-null because both callers
            // check it first.
            byte[] thumb = await slideScript.Thumbnail!();

            XWPFRun run = paragraph.CreateRun();
            run.FontSize = 1; // tiny run so tiles don't leave a full text row above the image

            using (MemoryStream stream = new MemoryStream(thumb))
            {
                int pictureWidth = (int)Math.Round(EmusPerInch * _thumbnailWidth);
                // The height follows the slide aspect ratio, defaulting to 1.6: a 2 inch width
                // gives 1828800 EMUs wide and 1143000 tall.
                int pictureHeight = (int)Math.Round(pictureWidth / (thumbnailAspectRatio ?? 1.6));
                // The bytes are always declared as PNG, whatever their actual format.
                run.AddPicture(stream, (int)PictureType.PNG, ThumbnailPrefix + slideIndex + ".png", pictureWidth, pictureHeight);
            }
            ((CT_Drawing)run.GetCTR().Items[0]).inline[0].docPr.id = ThumbnailPictureId + (uint)slideIndex; // distinct from the logo's and each other's drawing ids
        }

        private async Task AddBorderedThumbnail(WordRichTextBuilder builder, SlideScript slideScript, int slideIndex, double? thumbnailAspectRatio)
        {
            // Wraps the thumbnail in a one-cell fixed-layout table whose half-point black border
            // frames the image.
            const int borderAndMarginPadToWidth = 40; // room for the borders and cell margins around the image
            // A 2 inch thumbnail gives 2880 twips, so the table and its cell become 2920 twips
            // wide.
            int imageWidthTwentieths = (int)Math.Round(_thumbnailWidth * 1440f);
            int tableWidthTwentieths = imageWidthTwentieths + borderAndMarginPadToWidth;

            XWPFTable table = _document.CreateTable(1, 1);
            CT_Tbl ct = table.GetCTTbl();
            CT_TblPr tablePr = ct.tblPr ?? ct.AddNewTblPr();
            // Fixed layout keeps the table at the computed width instead of fitting it to the
            // content.
            tablePr.AddNewTblLayout().type = ST_TblLayoutType.@fixed;

            CT_TblWidth scaled = tablePr.AddNewTblW();
            scaled.type = ST_TblWidth.dxa;
            scaled.w = tableWidthTwentieths.ToString();

            CT_Jc positioning = new();
            // The alignment setting positions the whole table; any value other than center or
            // right gives left.
            positioning.val = _thumbnailAlignment == ThumbnailAlignmentEnum.center ? ST_Jc.center
                : _thumbnailAlignment == ThumbnailAlignmentEnum.right ? ST_Jc.right
                : ST_Jc.left;
            tablePr.jc = positioning;

            CT_TblBorders borders = tablePr.AddNewTblBorders();
            // sz 4 is in eighths of a point, so each side draws a 0.5pt line.
            SetThumbBorder(borders.AddNewTop());
            SetThumbBorder(borders.AddNewBottom());
            SetThumbBorder(borders.AddNewLeft());
            SetThumbBorder(borders.AddNewRight());

            // The 20-twip margins on each side are covered by the 40-twip padding added to the
            // width.
            table.SetCellMargins(20, 20, 20, 20);

            XWPFTableCell cell = table.GetRow(0).GetCell(0);
            CT_TblWidth cellScaled = cell.GetCTTc().AddNewTcPr().AddNewTcW();
            cellScaled.type = ST_TblWidth.dxa;
            cellScaled.w = (imageWidthTwentieths + borderAndMarginPadToWidth).ToString();

            builder.BeginTableCell(cell);

            XWPFParagraph paragraph = builder.BeginParagraph();
            paragraph.Style = ThumbnailStyleId;
            // No spacing around the picture and a 1pt paragraph mark, so the cell hugs the image.
            CT_PPr shaveAboveBelow = paragraph.GetCTP().pPr ?? paragraph.GetCTP().AddNewPPr();
            shaveAboveBelow.spacing = new CT_Spacing() { before = 0, after = 0 };
            // Two half-points give the 1pt paragraph mark, so the empty mark adds almost no height
            // below the picture.
            shaveAboveBelow.rPr = new CT_ParaRPr() { sz = new CT_HpsMeasure() { val = 2 } };

            await AddThumbnailRun(paragraph, slideScript, slideIndex, thumbnailAspectRatio);
            builder.EndParagraph();

            builder.EndTableCell();
        }

        private static void SetThumbBorder(CT_Border b)
        {
            b.val = ST_Border.single;
            b.sz = 4;
            b.space = 0;
            b.color = "000000";
        }

        private void AddThumbnailSpacer(WordRichTextBuilder builder)
        {
            // 6 points become an exact 120-twip line; 0 or less is raised to 1 twip, since an
            // exact line height needs a positive value.
            int lineTwips = Math.Max(1, _thumbnailSpacingPoints * 20);
            XWPFParagraph paragraph = builder.BeginParagraph();
            paragraph.Style = ThumbnailStyleId; // layout only, not a blank line of the script
            CT_PPr props = paragraph.GetCTP().pPr;
            if (props is null)
            {
                props = paragraph.GetCTP().AddNewPPr();
            }

            CT_Spacing spacing = new CT_Spacing();
            spacing.before = 0;
            spacing.after = 0;
            // An exact rule fixes the spacer's height regardless of font size.
            spacing.lineRule = ST_LineSpacingRule.exact;
            spacing.line = lineTwips.ToString();
            props.spacing = spacing;
        }

        /// <summary>
        /// Enumerates the lazy reader fully, so the whole document is parsed before the task
        /// returns.
        /// </summary>
        public Task<PresentationScript> ReadScript()
        {
            return Task.FromResult(new PresentationScript(ReadSlideScripts().ToList(), null));
        }

        public Task WriteScript(PresentationScript script)
        {
            // Writes into the in-memory document only; callers must call Save to produce the file.
            return WriteSlideScripts(script);
        }

        public Task WriteScript(PresentationScript script, string filePath)

        {
            // The path is only stored on the script before writing; nothing is saved to it here.
            script.ExportedDocxFilePath = filePath;
            return WriteSlideScripts(script);
        }

        // Adds a paragraph style with an optional outline level, font, colour, shading, line spacing and space after.
        public void AddStyleToDocument(string styleId, int headingLevel = -1, FontProperties? fontProperties = null, float lineSpacingMultiplier = -1, float paragraphSpacingPoints = -1)
        {
            // The style id doubles as the display name.
            CT_Style style = new CT_Style();
            style.styleId = styleId;
            CT_String styleName = new CT_String();
            styleName.val = styleId;
            style.name = styleName;
            CT_PPr paragraphProperties = new CT_PPr();

            // The default -1 adds no outline level, which leaves the style out of the document
            // outline.
            if (headingLevel >= 0)
            {
                CT_DecimalNumber levelValue = new CT_DecimalNumber();
                levelValue.val = headingLevel.ToString();
                paragraphProperties.outlineLvl = levelValue;
                // The same number object is reused as the style's UI priority.
                style.uiPriority = levelValue;
            }

            if (fontProperties != null)
            {
                CT_ParaRPr properties = new CT_ParaRPr();

                if (fontProperties.Name is not null)
                {
                    CT_Fonts styleFonts = new CT_Fonts();
                    styleFonts.ascii = fontProperties.Name;
                    styleFonts.hAnsi = fontProperties.Name;
                    styleFonts.cs = fontProperties.Name;
                    properties.rFonts = styleFonts;
                }

                if (fontProperties.Size > 0)
                {
                    CT_HpsMeasure fontSize = new CT_HpsMeasure();
                    // An 11pt font gives 22 half-points.
                    fontSize.val = (ulong)fontProperties.Size * 2;    // half-points
                    properties.sz = fontSize;
                }

                if (!string.IsNullOrEmpty(fontProperties.Color))
                {
                    CT_Color textColor = new CT_Color();
                    textColor.val = fontProperties.Color;
                    properties.color = textColor;
                }

                paragraphProperties.rPr = properties;

                // Background shading is applied to the whole paragraph, not to the runs.
                if (!string.IsNullOrEmpty(fontProperties.BackgroundColor))
                {
                    CT_Shd shd = new CT_Shd();
                    shd.val = ST_Shd.clear;
                    shd.fill = fontProperties.BackgroundColor;
                    paragraphProperties.shd = shd;
                }
            }
            // Values below 1, including the default -1, mean no line spacing; 1 gives 240 and 1.5
            // gives 360 on the auto rule.
            bool hasLineSpacing = lineSpacingMultiplier >= 1;
            // 0 counts as given, unlike the default -1, and is handled below.
            bool hasParagraphSpacing = paragraphSpacingPoints >= 0;

            if (hasLineSpacing || hasParagraphSpacing)
            {
                CT_Spacing paragraphSpacing = new CT_Spacing();

                if (hasLineSpacing)
                {
                    // 240 is single line spacing in 240ths of a line (auto rule).
                    float paragraphLineSpacingTwentiethsPt = lineSpacingMultiplier * 240;
                    paragraphSpacing.lineRule = ST_LineSpacingRule.auto;
                    paragraphSpacing.line = paragraphLineSpacingTwentiethsPt.ToString();
                }

                if (hasParagraphSpacing)
                {

                    // For example, 5.5 points round to 110 twips.
                    ulong integralParagraphSpacing = (ulong)Math.Round(paragraphSpacingPoints * 20);    // twips
                    // Zero spacing becomes 1 twip, so the spacing element always carries a
                    // positive value.
                    paragraphSpacing.after = Math.Max(1, integralParagraphSpacing);

                    paragraphProperties.spacing = paragraphSpacing;
                }
            }

            style.pPr = paragraphProperties;

            // CreateStyles returns the document's styles part, and the new style is added to it.
            XWPFStyles styles = _document.CreateStyles();
            XWPFStyle wrapper = new XWPFStyle(style);
            wrapper.StyleType = ST_StyleType.paragraph;
            styles.AddStyle(wrapper);
        }
    }
}
