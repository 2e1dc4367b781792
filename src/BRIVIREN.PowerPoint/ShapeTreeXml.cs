/*
 * Wraps a slide's shape tree element. It lists text shapes, removes shapes or named pictures,
 * appends text boxes, pictures and web-extension frames, and gathers text for search and title
 * guessing. The Shapes list is built once. RemoveShapes and AddShape update it together with the
 * XML, but pictures and frames never enter it. Every added element takes its id from MaxId, which
 * is bumped after each add, so one instance gives out increasing ids. Repair and Salvage both just
 * strip duplicate guides from the listed shapes.
 */
using BRIVIREN.PowerPoint.Rich;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    internal class ShapeTreeXml : IRepairable
    {
        public readonly XElement Element;

        public ShapeTreeXml(XElement spTree)
        {
            this.Element = spTree;
        }
        
        private List<ShapeXml> _shapes;

        /// <summary>
        /// Top-level p:sp elements come first, followed by those reached through p:grpSp. The list
        /// therefore groups shapes by depth rather than following document order.
        /// </summary>
        public List<ShapeXml> Shapes => _shapes ?? (_shapes = Element.JumpDownMany("p:sp")
                .Select(e => new ShapeXml(e)).Concat(Element.JumpDownMany("p:grpSp", "p:sp")
                .Select(e => new ShapeXml(e))).ToList());

        public bool RemoveShapes(Func<ShapeXml, bool> predicate)
        {
            var anyRemoved = false;
            // Matches are copied with ToList before anything is removed, so Shapes is not modified
            // while the predicate enumerates it.
            var segregatedShapes = Shapes.Where(predicate).ToList();
            foreach (var shape in segregatedShapes)
            {
                Shapes.Remove(shape);
                shape.Element.Remove();
                anyRemoved = true;
            }
            return anyRemoved;
        }

        /// <summary>
        /// The predicate receives the p:cNvPr name. A picture without p:nvPicPr/p:cNvPr is never
        /// removed.
        /// </summary>
        public bool RemovePics(Func<string, bool> predicate)
        {
            var anyRemoved = false;
            var pictures = Element.JumpDownMany("p:pic").ToList(); // pics in group shapes are not supported
            foreach (var pic in pictures)
            {
                var nvPr = pic.JumpDown("p:nvPicPr", "p:cNvPr");
                if (nvPr != null)
                {
                    var name = nvPr.AttributeValue("name");
                    if (predicate(name))
                    {
                        pic.Remove();
                        anyRemoved = true;
                    }
                }
            }
            return anyRemoved;
        }

        private int? _maxId;
        private int MaxId
        {
            // Computed once from every element id in the tree, pictures, frames and groups
            // included, and then raised by every add. A tree without ids starts at 0, so the
            // first new id is 1.
            get => _maxId ?? (_maxId = Element.Descendants(XNames.ResolveOoXName("p:cNvPr")).Select(e => e.AttributeValue("id", 0)).DefaultIfEmpty(0).Max()).Value;
            set => _maxId = value;
        }

        /// <summary>
        /// The id is taken, the element is built, then it is added to both Shapes and the tree, and
        /// only then is MaxId advanced. The new shape goes at the end of the tree.
        /// </summary>
        public ShapeXml AddShape(TextBoxProperties props, LinkRid linkRid)
        {

            var newId = MaxId + 1;

            var newElement = TextBoxShape.CreateShapeElement(newId, props, linkRid);

            var newShape = new ShapeXml(newElement);
            Shapes.Add(newShape);
            Element.Add(newElement);
            MaxId = newId;

            return newShape;
        }


        /// <summary>
        /// Yields every a:txBody or p:txBody at any depth, in document order, followed by one
        /// literal space.
        /// </summary>
        public Rich.IRichText AllRichText
        {
            get
            {
                var txBodyName = XNames.ResolveOoXName("a:txBody");
                var pTxBodyName = XNames.ResolveOoXName("p:txBody");

                return Element.Descendants()
                    .Where(d => d.Name == txBodyName || d.Name == pTxBodyName)
                    .Select(t => (Rich.IRichText)new Rich.RichTextBody(t))
                    .Concat(new Rich.LitRichText(" "));
            }
        }



        /// <summary>
        /// The run texts of each a:p are joined with no separator, and paragraphs are joined by one
        /// space. For example, paragraphs "Hello" and "Wor"+"ld" give "Hello World". Text outside
        /// a:r/a:t is not included.
        /// </summary>
        public string AllText
        {
            get
            {
                var paragraph = XNames.ResolveOoXName("a:p");

                return string.Join(" ", Element.Descendants()
                        .Where(d => d.Name == paragraph)
                        .Select(para => para.JumpDownMany("a:r", "a:t").Select(t => t.Value).StringConcat()).ToArray()) ;
            }
        }


        /// <summary>
        /// The bounds are inclusive. A shape with X=100 and W=50 spans 100 to 150, so with lowX=140
        /// and highX=300 it qualifies, since 150&gt;=140 and 100&lt;=300. The highest Titleness
        /// wins, and on a tie OrderByDescending keeps the earlier shape. With no candidate the
        /// result is score 0, "Untitled Slide".
        /// </summary>
        public TitleGuess TitleGuess(int lowX, int highX, int lowY, int highY)
        {
            return Shapes
                .Where(s => s.X + s.W >= lowX &&
                            s.Y + s.H >= lowY &&
                            s.X <= highX &&
                            s.Y <= highY &&
                            !String.IsNullOrEmpty(s.Text)
                )
                .Select(s => new TitleGuess(s.Titleness, s.Text)).OrderByDescending(s => s.Score).FirstOrDefault()
                   ?? new TitleGuess(0, "Untitled Slide");
        }

        
        /// <summary>
        /// Builds an element whose prefixed name is resolved through XNames, with the given
        /// attributes and children.
        /// </summary>
        static XElement X(string name, params object[] children) => new XElement(XNames.ResolveOoXName(name), children);

        /// <summary>
        /// The frame is named "App " plus its id. The p14:modId value is derived from the current
        /// UTC ticks. The graphicData uri is the web-extension namespace, and webextensionref
        /// carries rid unchecked as r:id.
        /// </summary>
        static XElement CreateWebExtensionGraphicFrame(int id, string rid, int offsetX, int offsetY, int sizeX, int sizeY)
        {
            return X("p:graphicFrame",
                X("p:nvGraphicFramePr",
                    X("p:cNvPr",
                        new XAttribute("id", id),
                        new XAttribute("name", "App " + id)
                        ),
                    X("p:cNvGraphicFramePr",
                        X("a:graphicFrameLocks",
                            new XAttribute("noGrp", "1")
                        )
                    ),
                    X("p:nvPr",
                        X("p:extLst",
                            X("p:ext",
                                new XAttribute("uri", "{D42A27DB-BD31-4B8C-83A1-F6EECF244321}"),
                                X("p14:modId",
                                    new XAttribute("val", Math.Abs((int)DateTime.UtcNow.Ticks))
                                )
                            )
                        )
                    )
                ),
                X("p:xfrm",
                    X("a:off",
                        new XAttribute("x", offsetX),
                        new XAttribute("y", offsetY)
                    ),
                    X("a:ext",
                        new XAttribute("cx", sizeX),
                        new XAttribute("cy", sizeY)
                    )
                ),
                X("a:graphic",
                    X("a:graphicData",
                        new XAttribute("uri", XNames.We.NamespaceName),
                        X("we:webextensionref",
                            new XAttribute(XNames.ResolveOoXName("r:id"), rid)
                        )
                    )
                )
            );
        }

        /// <summary>
        /// The frame is appended to the tree only and does not appear in Shapes.
        /// </summary>
        public void AddGraphicFrameForWebExtension(string rid, int offsetX, int offsetY, int sizeX, int sizeY)
        {
            var newId = MaxId + 1;
            var newElement = CreateWebExtensionGraphicFrame(newId, rid, offsetX, offsetY, sizeX, sizeY);
            Element.Add(newElement);
            MaxId = newId;
        }

        /// <summary>
        /// locked sets noSelect, noMove and noResize to 1, or all three to 0. The aspect ratio is
        /// always locked.
        /// </summary>
        public void AddPic(string blipRid, string clickRid, string name, int offsetX, int offsetY, int sizeX, int sizeY, bool locked = false, bool embedded = false)
        {
            var newId = MaxId + 1;
            var newElement = CreatePic(blipRid, clickRid, name, newId, offsetX, offsetY, sizeX, sizeY, locked ? 1 : 0, embedded);
            Element.Add(newElement);
            MaxId = newId;
        }

        /// <summary>
        /// embedded selects r:embed instead of r:link for the image. A null clickRid leaves out
        /// a:hlinkClick.
        /// </summary>
        static XElement CreatePic(string blipRid, string clickRid, string name, int id, int offsetX, int offsetY, int sizeX, int sizeY, int locked, bool embedded)
        {
            return X("p:pic",
                X("p:nvPicPr",
                    X("p:cNvPr",
                        new XAttribute("id", id),
                        new XAttribute("name", name),
                        new XAttribute("descr", "n/a"),
                        clickRid == null ? null : X("a:hlinkClick",
                            new XAttribute(XNames.ResolveOoXName("r:id"), clickRid)
                            ),
                        X("a:extLst")
                    ),
                    X("p:cNvPicPr",
                        X("a:picLocks",
                            new XAttribute("noChangeAspect", 1),
                            new XAttribute("noSelect", locked),
                            new XAttribute("noMove", locked),
                            new XAttribute("noResize", locked)
                        )
                    ),
                    X("p:nvPr")
                ),
                X("p:blipFill",
                    X("a:blip",
                        new XAttribute(XNames.ResolveOoXName(embedded ? "r:embed" : "r:link"), blipRid)
                    ),
                    X("a:stretch",
                        X("a:fillRect")
                    )
                ),
                X("p:spPr",
                    X("a:xfrm",
                        X("a:off",
                            new XAttribute("x", offsetX),
                            new XAttribute("y", offsetY)
                        ),
                        X("a:ext",
                            new XAttribute("cx", sizeX),
                            new XAttribute("cy", sizeY)
                        )
                    ),
                    X("a:prstGeom",
                        new XAttribute("prst", "rect"),
                        X("a:avLst")
                    )
                )
            );
        }

        /// <summary>
        /// Only shapes in Shapes are repaired, so pictures and frames are untouched.
        /// </summary>
        public void Repair()
        {
            foreach (var shape in Shapes)
                shape.RemoveDuplicateGuides();
        }

        public void Salvage()
        {
            Repair();
        }
    }
}
