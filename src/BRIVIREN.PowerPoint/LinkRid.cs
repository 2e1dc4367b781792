/*
 * Holds a hyperlink's relationship id and renders it as an a:hlinkClick element. When SlideJump is
 * set, it adds the hlinksldjump action so that the link jumps to a slide.
 */
using System;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    class LinkRid
    {
        public LinkRid(string rId, bool slideJump)
        {
            RId = rId;
            SlideJump = slideJump;
        }

        public string RId { get; }
        public bool SlideJump { get; }

        public XElement ToHLinkClick()
        {
            return XNames.Element("a:hlinkClick"
                , XNames.Attribute("r:id", RId)
                , SlideJump ? new XAttribute("action", "ppaction://hlinksldjump") : null
                );
        }
    }
}
