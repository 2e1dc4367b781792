/*
 * Wraps a notes slide part. It finds and caches the shape tree under p:cSld/p:spTree and exposes
 * the rich text of the first "body" placeholder as NotesBody. Setting NotesBody adds a text box
 * when no body placeholder exists, assigns the text and saves the entry. Write emits the text of
 * every shape in the tree, not only the body.
 */
using BRIVIREN.PowerPoint.Rich;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    class NotesSlideXml : IRichText
    {
        private readonly DocumentEntry _entry;
        private ShapeTreeXml? _shapeTree;

        public NotesSlideXml(DocumentEntry entry)
        {
            _entry = entry;
        }

        private ShapeTreeXml? ShapeTree
        {
            get
            {
                // A missing spTree is not cached, so it is looked up again on each read.
                if (_shapeTree != null)
                {
                    return _shapeTree;
                }
                var spTree = _entry.XDocument.Root.JumpDown("p:cSld", "p:spTree");
                if (spTree == null)
                {
                    return null;
                }
                return (_shapeTree = new ShapeTreeXml(spTree));
            }
        }

        private ShapeXml? NotesPlaceholder()
        {
            // Null when the tree or a body placeholder is absent.
            return ShapeTree?.Shapes.FirstOrDefault(s => s.PlaceholderType == "body");
        }

        public IRichText? NotesBody
        {
            get => NotesPlaceholder()?.RichText;
            set
            {
                var shape = NotesPlaceholder();
                if (shape == null)
                {
                    // Adds a text box with empty text to hold the notes.
                    shape = ShapeTree.AddShape(new TextBoxProperties { Name = "Notes Placeholder 1", Text = "" }, null);
                }
                shape.RichText = value;
                // Saves so that the change reaches the entry's stored XML.
                _entry.SaveXml();
            }
        }

        public void Write(IRichTextBuilder builder)
        {
            ShapeTree?.AllRichText.Write(builder);
        }
    }
}
