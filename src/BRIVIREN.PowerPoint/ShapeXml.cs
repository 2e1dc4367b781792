/*
 * Wraps one slide shape element. Id, name, offset and extent are read once in the constructor,
 * while text and formatting are read lazily through cached children: the text body, its first
 * paragraph, that paragraph's first run and the run's properties. PointSize, TypeFace, Color and
 * Alpha therefore describe only the first run, whereas IsBold, IsItalic and Text cover every run.
 * Methods that rewrite text call ForgetCachedText so that later reads see the edited tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using BRIVIREN.PowerPoint.Rich;
using EvvaRex.PowerPoint;

namespace BRIVIREN.PowerPoint
{
    class ShapeXml
    {
        public readonly XElement Element;
        public readonly int Id;
        public readonly string Name;
        public readonly int X;
        public readonly int Y;
        public readonly int W;
        public readonly int H;

        public readonly CIString PlaceholderType;

        /// <summary>
        /// Missing offset or extent attributes default to 0 and a missing id to -1; PlaceholderType
        /// comes from the p:ph element under p:nvPr.
        /// </summary>
        public ShapeXml(XElement sp)
        {
            Element = sp;
            XElement nvSpPr = sp.JumpDown("p:nvSpPr");
            XElement cNvPr = nvSpPr.JumpDown("p:cNvPr");
            Name = cNvPr.AttributeValue("name");
            Id = cNvPr.AttributeValue("id", -1);
            XElement xfrm = sp.JumpDown("p:spPr", "a:xfrm");
            XElement ext = xfrm.JumpDown("a:ext");
            W = ext.AttributeValue("cx", 0);
            H = ext.AttributeValue("cy", 0);
            XElement off = xfrm.JumpDown("a:off");
            X = off.AttributeValue("x", 0);
            Y = off.AttributeValue("y", 0);
            XElement ph = nvSpPr.JumpDown("p:nvPr", "p:ph");
            PlaceholderType = (CIString)ph.AttributeValue("type");
        }


        /// <summary>
        /// Scores how title-like the shape is, from 0 to 100; a shape with no text scores 0.
        /// Placeholder types rank first (title 100, ctrTitle 95, subTitle 90), then a name
        /// containing "title" scores 81. Otherwise the first run's point size is clamped to 0..100
        /// and scaled by 0.8, so 44 pt gives 44*800/1000 = 35 and no size can reach 81. Without a
        /// size the score peaks at 50 for 50 characters: 10 characters give 50-40 = 10, and 120
        /// characters are capped to 100, giving 0.
        /// </summary>
        public int Titleness
        {
            get
            {
                int titleness;
                if (Text.Length > 0)
                {
                    if (PlaceholderType == (CIString)"title")
                    {
                        titleness = 100;
                    }
                    else if (PlaceholderType == (CIString)"ctrtitle")
                    {
                        titleness = 95;
                    }
                    else if (PlaceholderType == (CIString)"subtitle")
                    {
                        titleness = 90;
                    }
                    else
                    {
                        if (Name?.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            titleness = 81;
                        }
                        else
                        {
                            if (PointSize.HasValue)
                            {
                                int s = Math.Max(0, Math.Min(100, PointSize.Value));
                                titleness = (s * 800) / 1000;
                            }
                            else
                            {
                                titleness = 50 - Math.Abs(Math.Min(Text.Length, 100) - 50);
                            }

                        }
                    }
                }
                else
                {
                    titleness = 0;
                }
                return titleness;
            }
        }

        XElement _txBody;
        XElement TxBody
        {
            get => _txBody ?? (_txBody = Element.JumpDown("p:txBody"));
            // Accepts only a p:txBody. It detaches the old body and appends the new one as the
            // shape's last child. It then drops the text, paragraph, run and run-property caches
            // that pointed into the old body; ForgetCachedText never clears _txBody itself, so
            // only this setter replaces it.
            set
            {
                if (value.Name != XNames.ResolveOoXName("p:txBody")) throw new ArgumentException("TxBody must be a p:txBody element", nameof(value));
                _txBody?.Remove();
                Element.Add(value);
                _txBody = value;
                ForgetCachedText();
            }
        }

        XElement _spPr;
        XElement SpPr => _spPr ?? (_spPr = Element.JumpDown("p:spPr"));

        private XElement _p;
        /// <summary>
        /// This cache and the two below hold only the first match, so values read through them
        /// describe the first run of the first paragraph.
        /// </summary>
        private XElement P => _p ?? (_p = TxBody.JumpDown("a:p"));

        private XElement _r;
        private XElement R => _r ?? (_r = P.JumpDown("a:r"));

        XElement _rPr;
        XElement RPr => _rPr ?? (_rPr = R.JumpDown("a:rPr"));

        public bool IsLocked
        {
            get
            {
                return Element.JumpDown("p:nvSpPr", "p:cNvSpPr", "a:spLocks") != null;
            }
        }

        /// <summary>
        /// True only when every run-property element has b="1". Runs without a:rPr are not checked,
        /// and a body with no run properties gives true, because All over an empty sequence is
        /// true.
        /// </summary>
        public bool IsBold => TxBody.JumpDownMany("a:p", "a:r", "a:rPr").All(e => e.AttributeValue("b") == "1");

        public bool IsItalic => TxBody.JumpDownMany("a:p", "a:r", "a:rPr").All(e => e.AttributeValue("i") == "1");

        /// <summary>
        /// sz is in hundredths of a point and integer division truncates, so "1800" and "1850" both
        /// give 18; a missing or non-numeric value gives null.
        /// </summary>
        public int? PointSize
        {
            get
            {
                var szs = RPr.AttributeValue("sz");
                if (szs == null) return null;
                int sz;
                if (!int.TryParse(szs, out sz)) return null;
                return sz / 100;
            }
        }

        public string TypeFace => RPr.JumpDown("a:latin").AttributeValue("typeface");

        /// <summary>
        /// An sRGB hex value such as "FF0000" parses to 16711680 and takes its alpha from the same
        /// fill. It wins over a scheme colour, which is returned by name with no alpha set; with
        /// neither, the result is null.
        /// </summary>
        static PowerPointColor? SolidFill(XElement container)
        {
            int rgbColor;
            var srgbHex = container.JumpDown("a:solidFill", "a:srgbClr").AttributeValue("val");
            if (srgbHex != null && int.TryParse(srgbHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgbColor))
            {
                return new PowerPointColor { SrgbColor = rgbColor, Alpha = GetAlphaFromFillBelow(container) };
            }

            var schemaColorName = container.JumpDown("a:solidFill", "a:schemeClr").AttributeValue("val");
            if (schemaColorName != null)
            {
                return new PowerPointColor { SchemeColor = schemaColorName };
            }

            return null;
        }

        public PowerPointColor? Color => SolidFill(RPr);

        public PowerPointColor? FillColor => SolidFill(SpPr);

        /// <summary>
        /// This is the outline of the first run's text, as opposed to ShapeOutlineColor, which is
        /// read from the shape's own spPr.
        /// </summary>
        public PowerPointColor? OutlineColor => SolidFill(RPr.JumpDown("a:ln"));

        public PowerPointColor? ShapeOutlineColor => SolidFill(SpPr.JumpDown("a:ln"));

        /// <summary>
        /// Alpha is stored in thousandths of a percent, so val 50000 gives 0.5. The result is
        /// clamped to 0..1, and a missing or non-integer value counts as 1.0. Only alpha under an
        /// sRGB colour is read.
        /// </summary>
        private static double GetAlphaFromFillBelow(XElement element)
        {
            var alpha = element.JumpDown("a:solidFill", "a:srgbClr", "a:alpha").AttributeValue("val");
            if (alpha == null) return 1.0;
            int alphaInt;
            if (int.TryParse(alpha, NumberStyles.Integer, CultureInfo.InvariantCulture, out alphaInt))
            {
                return Math.Max(0d, Math.Min(1d, alphaInt / 100000d));
            }
            return 1.0;
        }

        public double Alpha => GetAlphaFromFillBelow(RPr);

        public double FillAlpha => GetAlphaFromFillBelow(SpPr);

        public HorizontalJustification HorizontalJustification
        {
            get
            {
                var algn = P.JumpDown("a:pPr").AttributeValue("algn");
                // Justified or absent alignment reads as Left.
                return algn == "r" ? HorizontalJustification.Right : algn == "ctr" ? HorizontalJustification.Center : HorizontalJustification.Left;
            }
        }

        public VerticalJustification VerticalJustification
        {
            get
            {
                var anchor = TxBody.JumpDown("a:bodyPr").AttributeValue("anchor");
                // An absent anchor reads as Top.
                return anchor == "b" ? VerticalJustification.Bottom : anchor == "ctr" ? VerticalJustification.Center : VerticalJustification.Top;
            }
        }

        /// <summary>
        /// Returns whether the shape has it's size, folmatting, location and text set correctly
        /// </summary>
        /// <param name="properties">Properities that define how the shape should be formatted</param>
        public bool Matches(TextBoxProperties properties)
        {
            // All seventeen checks must hold. Text compares the joined text of every run, while
            // point size, typeface, text colour and text outline come from the first run only.
            return X == properties.X &&
                Y == properties.Y &&
                W == properties.W &&
                H == properties.H &&
                Name == properties.Name &&
                IsLocked == properties.Locked &&
                VerticalJustification == properties.VerticalJustification &&
                HorizontalJustification == properties.HorizontalJustification &&
                IsBold == properties.Bold &&
                IsItalic == properties.Italic &&
                TypeFace == properties.TypeFace &&
                PointSize == properties.PointSize &&
                Color == properties.Color &&
                FillColor == properties.FillColor &&
                OutlineColor == properties.OutlineColor &&
                ShapeOutlineColor == properties.ShapeOutlineColor &&
                Text == properties.Text;
        }

        /// <summary>
        /// The text body and spPr caches are kept, so callers that swap the body must go through
        /// the TxBody setter.
        /// </summary>
        private void ForgetCachedText()
        {
            _text = null;
            _richText = null;
            _p = null;
            _r = null;
            _rPr = null;
        }

        Rich.IRichText _richText;

        public Rich.IRichText RichText
        {
            get
            {
                if (_richText != null) return _richText;

                _richText = new RichTextBody(TxBody);
                return _richText;
            }
            set
            {
                // Caches are cleared first so that nothing reads the old paragraphs. An existing
                // body keeps its element and attributes but loses every child node; a missing body
                // is created and appended through the setter.
                ForgetCachedText();
                if (TxBody == null)
                {
                    TxBody = new XElement(XNames.ResolveOoXName("p:txBody"));
                }
                else
                {
                    TxBody.RemoveNodes();
                }

                // needed to prevent empty p:sp from causing Powerpoint to give warning
                TxBody.Add(
                    new XElement(XNames.ResolveOoXName("a:bodyPr")),
                    new XElement(XNames.ResolveOoXName("a:lstStyle")));

                // A null value leaves only bodyPr and lstStyle; otherwise the built paragraphs
                // follow them.
                if (value != null)
                {
                    var builder = new ParagraphsRichTextBuilder();
                    value.Write(builder);
                    TxBody.Add(builder.GetParagraphs());
                }
            }
        }

        string _text;

        public string Text
        {
            get
            {
                if (_text != null) return _text;

                // Joins the a:t values of every run in every paragraph and keeps the result until
                // ForgetCachedText.
                var texts = TxBody.JumpDownMany("a:p", "a:r", "a:t");
                _text = Extensions.StringConcat(texts.Select(t => t.Value));
                return _text;
            }
        }

        public bool ReplaceText(ICollection<KeyValuePair<string,string>> replacements)
        {
            var edited = false;
            // Each a:t is edited on its own. The replacements apply in collection order, each to
            // the previous result: with a→b then b→c, "a" becomes "c". Text split across runs is
            // matched only within each run.
            foreach (var t in TxBody.JumpDownMany("a:p", "a:r", "a:t"))
            {
                var v = replacements.Aggregate(t.Value, (current, replacement) => current.Replace(replacement.Key, replacement.Value));
                if (v != t.Value)
                {
                    t.Value = v;
                    edited = true;
                }
            }
            // The cached Text no longer matches the edited runs.
            if (edited) ForgetCachedText();
            return edited;
        }

        public List<ReversibleTextReplacement> ReplaceTextReversible(ICollection<KeyValuePair<string, string>> replacements, StringComparison stringComparison)
        {
            var texts = TxBody.JumpDownMany("a:p", "a:r", "a:t").ToList();
            var rr = new RichTextReplacer(Id, texts);
            foreach (var replacement in replacements)
            {
                rr.Replace(replacement, stringComparison);
            }
            ForgetCachedText();
            return rr.GetReplacements();
        }

        public bool ReverseTextReplacements(List<ReversibleTextReplacement> replacements, bool forceReverseEvenIfEdited)
        {
            var texts = TxBody.JumpDownMany("a:p", "a:r", "a:t").ToList();
            var rr = new RichTextReplacer(Id, texts);
            // The run list is already taken, so clearing the caches here does not change which
            // elements are reversed.
            ForgetCachedText();
            return rr.ApplyReversals(replacements, forceReverseEvenIfEdited);
        }

        /// <summary>
        /// Removes earlier custom-geometry guides whose name is reused, keeping the later one,
        /// unless a formula in between refers to that name. The guide list is copied first because
        /// elements are removed while iterating.
        /// </summary>
        public void RemoveDuplicateGuides()
        {
            XElement gdLst = Element.JumpDown("p:spPr", "a:custGeom", "a:gdLst");
            if (gdLst == null) return;

            Dictionary<string, XElement> extant = new Dictionary<string, XElement>();
            // ppt will fail to open if the gdLst has duplicate gd elements with the same name.
            foreach (var gd in gdLst.JumpDownMany("a:gd").ToList())
            {
                string name = gd.AttributeValue("name");
                if (name == null) continue;
                string fmla = gd.AttributeValue("fmla");
                if (fmla == null) continue;

                var references = System.Text.RegularExpressions.Regex.Match(fmla, @"^[^ ]+(?: +(\w+))+$");
                if (references.Success)
                {
                    foreach (var u in references.Groups[1].Captures.OfType<System.Text.RegularExpressions.Capture>().Select(c => c.Value))
                    {
                        extant.Remove(u);
                    }
                }
                if (extant.TryGetValue(name, out XElement prior))
                {
                    prior.Remove();
                }
                extant[name] = gd;
            }
        }
    }
}
