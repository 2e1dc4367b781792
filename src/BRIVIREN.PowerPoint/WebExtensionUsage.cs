using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint;

/// <summary>
/// Wraps one web add-in reference on a slide together with the relationship and package entries it
/// depends on, so all of them can be removed as a unit.
/// </summary>
public class WebExtensionUsage
{
    /// <summary>
    /// All four are fixed at construction, and Remove acts on these captured objects without
    /// looking them up again.
    /// </summary>
    private readonly PowerPointSlide _slide;
    private readonly XElement _webExtensionRef;
    private readonly RelsXml.Rel _relFromSlide;
    private readonly WebExtensionXml _targetedWebExtension;

    /// <summary>
    /// Read from the web extension part, not from the slide.
    /// </summary>
    public string ReferenceId { get { return _targetedWebExtension.ReferenceId; } }

    /// <summary>
    /// The reference must carry an r:id that resolves in the slide's rels, because that rel's
    /// target decides which package entry is wrapped.
    /// </summary>
    internal WebExtensionUsage(PowerPointSlide slide, XElement webExtensionRef)
    {
        _slide = slide;
        _webExtensionRef = webExtensionRef;

        // Find the rel in the .rels associated with the slide.
        var relId = _webExtensionRef.AttributeValue(XNames.ResolveOoXName("r:id"));

        // Capture rel and the entry it points to.
        _relFromSlide = _slide.SlideXml.AssociatedRels.FindRelById(relId);

        // Capture target web extension file and corresponding rels file (which we delete).
        var targetedWebExtensionEntry = slide.Doc.FindEntry(_relFromSlide.TargetContentPath);

        // The web extension's own rels entry is captured alongside it so Remove can delete both.
        _targetedWebExtension = new WebExtensionXml(targetedWebExtensionEntry, slide.Doc.FindRelsEntryFor(_relFromSlide.TargetContentPath));
    }

    private void RemoveShape()
    {
        var spTreeName = XNames.ResolveOoXName("p:spTree");
        // Walks up to the direct child of p:spTree so the whole shape containing the reference is
        // removed, not just the inner reference element.
        XElement? n = _webExtensionRef;
        while (n?.Parent != null && n.Parent.Name != spTreeName)
        {
            n = n.Parent;
        }

        // If the reference has no parent, n stays on the reference and only that element is
        // removed.
        n?.Remove();
        // The slide entry is saved here because its XML was edited in place.
        _slide.SlideXml.Entry.SaveXml();
    }

    public void Remove()
    {
        // Remove shape from slide and delete rel to web extension.
        RemoveShape();
        // The shape is removed before the rel so the slide never keeps a dangling r:id.
        _relFromSlide.Remove();

        // Remove associated files
        _slide.Doc.RemoveEntry(_targetedWebExtension.Entry.ContentPath);
        var rels = _targetedWebExtension.AssociatedRels;
        // A web extension without its own rels file has nothing further to delete.
        if (rels != null)
        {
            _slide.Doc.RemoveEntry(rels.Entry.ContentPath);
        }
    }

    /// <summary>
    /// Order matters: the entry exists before a rel targets it, and the rel is added before the
    /// graphic frame, which refers to it by rel.Id.
    /// </summary>
    internal static void Add(
        PowerPointSlide slide,
        string referenceId,
        IEnumerable<KeyValuePair<string, string>> properties,
        int offsetX,
        int offsetY,
        int sizeX,
        int sizeY,
        string version,
        string store,
        string storeType)
    {
        // Create file and entry for web extension.
        XDocument xDoc = WebExtensionXml.Create(referenceId, properties, version, store, storeType);
        // Picks an unused numbered name under ppt/webextensions so existing add-ins are never
        // overwritten.
        CIString contentPath = slide.Doc.GetUnusedContentPath(new ContentPathPattern(@"ppt/webextensions/webextension", ".xml"));
        DocumentEntry entry = new(contentPath, xDoc);
        slide.Doc.AddEntry(entry);

        // Add rel in slide's rels file.
        var rel = slide.SlideXml.AssociatedRels.AddRel(contentPath, RelType.WebExtension, false);

        // Add shape in slide.
        slide.SlideXml.AddGraphicFrameForWebExtension(rel.Id, offsetX, offsetY, sizeX, sizeY);

        // Without this content-type override the new part would not be recognised as a web
        // extension.
        slide.Doc.ContentTypesXml.AddOverride(contentPath, @"application/vnd.ms-office.webextension+xml");
    }
}
