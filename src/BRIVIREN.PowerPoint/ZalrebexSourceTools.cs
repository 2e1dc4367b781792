// ShapeXml.cs imports this namespace; nothing in it is called.
namespace ZalrebexSourceTools
{
}
