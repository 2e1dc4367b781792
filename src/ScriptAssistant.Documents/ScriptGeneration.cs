/*
 * Turns per-slide scripts into a PowerPoint deck, HTML or a WPF FlowDocument. GeneratePowerPoint
 * copies an embedded one-slide template for each script, writes the script into that slide's notes
 * and marker text, and merges the copies into one deck. SlideScript holds one slide's rich script
 * text, labels and optional thumbnail factory, and renders that text as plain text, HTML fragments
 * or pages, or a FlowDocument. FontProperties drives the page CSS and the FlowDocument font.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using BRIVIREN.PowerPoint;
using BRIVIREN.PowerPoint.Rich;
using Utilities;

namespace ScriptAssistant.Documents
{
    public class ScriptGeneration
    {
        /// <summary>
        /// Each call loads a fresh, independent copy of the template embedded as
        /// ScriptAssistant.Documents.BlankSlide.pptx; copying into a MemoryStream lets the
        /// presentation own its bytes after the resource stream is disposed.
        /// </summary>
        internal static PowerPointPresentation BlankSlide()
        {
            using (Stream stm = Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(ScriptAssistant)}.{nameof(Documents)}.BlankSlide.pptx"))
            {
                var stream = new MemoryStream();
                stm.CopyTo(stream);
                return new PowerPointPresentation(stream.ToArray());
            }
        }

        /// <summary>
        /// With no slides, the template is saved unchanged, marker text included. The first script
        /// fills the template's own slide, and each later script fills its own template copy, which
        /// is merged in, so slide order follows enumeration order.
        /// </summary>
        public static void GeneratePowerPoint(IEnumerable<SlideScript> slides, string pptxFileName)
        {
            void SetSlideProperties(SlideScript script, PowerPointSlide slide)
            {
                slide.NotesBody = script.ScriptText;

                // Text matching the marker "EvvaRex_VID" on the blank slide is replaced by the
                // slide's friendly id.
                slide.SetText("EvvaRex_VID",
                    s => s == "EvvaRex_VID", new VidStyleOptions(),
                    script.FriendlyId);
            }

            using (PowerPointPresentation presentation = BlankSlide())
            {
                bool first = true;
                foreach (var script in slides)
                {
                    if (first)
                    {
                        SetSlideProperties(script, presentation.Slides.First());
                    }
                    else
                    {
                        // The copy is needed only until Merge returns; the using block then
                        // disposes it.
                        using (PowerPointPresentation part = BlankSlide())
                        {
                            SetSlideProperties(script, part.Slides.First());
                            presentation.Merge(part);
                        }
                    }
                    first = false;
                }
                presentation.Save(pptxFileName);
            }
        }
    }

    public class FontProperties
    {
        public FontProperties(string name, int size)
        {
            Name = name;
            Size = size;
        }

        public FontProperties(string name, int size, string color, string backgroundColor)
        {
            Name = name;
            Size = size;
            Color = color;
            BackgroundColor = backgroundColor;
        }

        /// <summary>
        /// Colors are kept as ToRgbString text; a null color stays null, so the CSS builder leaves
        /// that declaration out.
        /// </summary>
        public FontProperties(string name, int size, System.Drawing.Color? color, System.Drawing.Color? backgroundColor = null, bool isBold = false)
        {
            Name = name;
            Size = size;
            Color = color?.ToRgbString();
            BackgroundColor = backgroundColor?.ToRgbString();
            IsBold = isBold;
        }
        public string Name { get; }
        public int Size { get; }
        public string Color { get; }
        public string BackgroundColor { get; }
        public bool IsBold { get; }
    }

    public class ScriptStyle
    {
        public FontProperties HeaderStyle { get; set; }
        public FontProperties BodyStyle { get; set; }
        public ScriptPart[] Parts { get; set; }
        public bool BreakPages { get; set; }
    }

    public class SlideScript
    {
        public SlideScript(int slideNumber, Func<Task<byte[]>> thumb, IRichText scriptText, string sectionName = null)
        {
            SlideNumber = slideNumber;
            Thumbnail = thumb;
            ScriptText = scriptText ?? new EmptyRichText();
            SectionName = sectionName;
        }

        /// <summary>
        /// Each missing or empty setting yields an empty string, so its line in the CSS block is
        /// blank. Size is divided by 12 to give em units: 18 gives 1.5em, and Invariant keeps the
        /// decimal point a period in every culture.
        /// </summary>
        private string GetPresentationOptionsAsCssStyles(FontProperties fontProperties)
        {
            string backgroundColor = "";
            string fontFamily = "";
            string fontSize = "";
            string color = "";

            const float PointSizeToEmRatio = 12.0f;

            if (fontProperties != null)
            {
                if (!string.IsNullOrEmpty(fontProperties.Name))
                    fontFamily = $"font-family: {fontProperties.Name};";
                if (fontProperties.Size > 0)
                    fontSize = FormattableString.Invariant($"font-size: {fontProperties.Size / PointSizeToEmRatio}em;");
                if (!string.IsNullOrEmpty(fontProperties.Color))
                    color = $"color: {fontProperties.Color};";
                if (!string.IsNullOrEmpty(fontProperties.BackgroundColor))
                    backgroundColor = $"background-color: {fontProperties.BackgroundColor};";
            }

            // The universal selector carries color and background, headers use a fixed font stack,
            // and family and size go only to the body-text div that wraps the script.
            return $@"
    * {{
        {color}
        {backgroundColor}
    }}
    h4 {{
        font-family: Calibri, Arial, Sans-Serif;
    }}
    .body-text {{
        {fontFamily}
        {fontSize}
    }}
";
        }

        /// <summary>
        /// Null until set; assigning null restores the slide-number fallback.
        /// </summary>
        private string? _friendlyId;
        // The deck's "EvvaRex_VID" text when the container read one, otherwise for example "Slide 3".
        public string FriendlyId { get => _friendlyId ?? $"Slide {SlideNumber}"; set => _friendlyId = value; }
        public int SlideNumber { get; }
        public Func<Task<byte[]>> Thumbnail { get; set; }
        public IRichText ScriptText { get; }
        public string SectionName { get; set; }
        public string Title { get; set; }
        public string BodyText { get; set; }

        public override string ToString()
        {
            // The plain text is preceded by the friendly id and a line of 80 dashes.
            var b = new RichTextAdapter(new PlainTextOutput());
            ScriptText.Write(b);
            return FriendlyId + Environment.NewLine + new string('-', 80) + Environment.NewLine + b.ToMarkup();
        }

        /// <summary>
        /// The header text is HTML-encoded; for example id "Slide 3" with section "Intro" gives
        /// "Slide 3 [Intro]".
        /// </summary>
        private string HeaderHtml(bool includeSectionName) =>
            $"<h4 class=\"vid-header\">{WebUtility.HtmlEncode(HeaderPlainText)}</h4>";

        public string HeaderPlainText => $"{FriendlyId}{SectionLabelPlainText}";
        public string SectionLabelPlainText => string.IsNullOrEmpty(SectionName) ? "" : $" [{SectionName}]";

        public string ToHtmlFragment(bool includeSlideHeader)
        {
            // HtmlEncode is passed to the output so the script text is encoded before it lands
            // inside the body-text div.
            var b = new RichTextAdapter(new HtmlOutput(false, WebUtility.HtmlEncode));
            ScriptText.Write(b);
            return (includeSlideHeader ? HeaderHtml(includeSectionName: true) : "") + $"<div class=\"body-text\">{b.ToMarkup()}</div>";
        }

        public string ToHtmlWithoutStyleSettings(bool includeSlideHeader) => DefaultHtml.GetDefaultHtmlHeader() + ToHtmlFragment(includeSlideHeader);

        public string ToHtml(bool includeSlideHeader, FontProperties fontProperties = null) => DefaultHtml.GetDefaultHtmlHeader(GetPresentationOptionsAsCssStyles(fontProperties)) + ToHtmlFragment(includeSlideHeader);

        /// <summary>
        /// Used when the constructor receives a null script: one empty paragraph gives every
        /// builder a complete begin/end pair.
        /// </summary>
        public class EmptyRichText : IRichText
        {
            public void Write(IRichTextBuilder builder)
            {
                builder.BeginParagraph(new ParagraphProperties());
                builder.EndParagraph();
            }
        }

        /// <summary>
        /// The thumbnail factory is awaited on every call and its bytes become a base64 PNG data
        /// URI; with no factory, imageHtml stays null and interpolates as nothing.
        /// </summary>
        public async Task<string> ToHtmlFragmentWithImage(bool includeSlideHeader)
        {
            var builder = new RichTextAdapter(new HtmlOutput(false, WebUtility.HtmlEncode));
            ScriptText.Write(builder);

            string imageHtml = null;
            if (Thumbnail != null)
            {
                var thumb = await Thumbnail();
                imageHtml = $"<img src=\"data:image/png;base64, {Convert.ToBase64String(thumb)}\"/>";
            }

            return $@"{(includeSlideHeader ? HeaderHtml(includeSectionName: true) : "")}{imageHtml}<div class=""body-text"">{builder.ToMarkup()}</div>";
        }

        public async Task<string> ToHtmlWithImage(bool includeSlideHeader, FontProperties notesFontProperties = null)
        {
            var header = DefaultHtml.GetDefaultHtmlHeader(GetPresentationOptionsAsCssStyles(notesFontProperties));
            var slideFragment = await ToHtmlFragmentWithImage(includeSlideHeader);
            return header + slideFragment;
        }

        /// <summary>
        /// fontProperties must not be null: its name and size set the document font and, with the
        /// keep-together flag, configure the FlowDocumentBuilder that receives the script.
        /// </summary>
        public FlowDocument ToFlowDocument(FontProperties fontProperties, bool isKeepParagraphsTogether = false)
        {
            var doc = new FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily(fontProperties.Name),
                FontSize = fontProperties.Size
            };

            var builder = new FlowDocumentBuilder(doc, fontProperties.Size, isKeepParagraphsTogether);
            ScriptText.Write(builder);

            return doc;
        }
    }
}
