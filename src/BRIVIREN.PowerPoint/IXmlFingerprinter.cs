/*
 * Chooses which child elements to visit and gives descriptive strings for element names and
 * attributes.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint;

public interface IXmlFingerprinter
{
    IEnumerable<XElement> Children(XElement parent);
    string DescribeElementName(XName name);
    IEnumerable<string> DescribeElementAttributes(XElement node, IEnumerable<XAttribute> attributes);
}
