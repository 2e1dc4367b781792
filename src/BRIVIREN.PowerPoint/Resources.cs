/*
 * Loads XML templates embedded in this assembly as manifest resources. Each call reads the stream
 * into a new XDocument, so a caller can edit the result without affecting later loads.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;


namespace BRIVIREN.PowerPoint
{
    internal static class Resources
    {
        private static XDocument LoadFrom(string path)
        {
            using(var stream = typeof(Resources).Assembly.GetManifestResourceStream(path))
            {
                // GetManifestResourceStream returns null for an unknown resource name, and this
                // check turns that into an exception.
                if (stream == null)
                    throw new Exception("This should never happen. Programmer forgot to include resource");
                
                using(var reader = new StreamReader(stream))
                    return XDocument.Load(reader);            
            }
        }

        public static XDocument DefaultNotesMaster()
        {
            return LoadFrom("EvvaRex.PowerPoint.DefaultNotesMaster.xml");
        }

        public static XDocument DefaultNotesSlide()
        {
            return LoadFrom("EvvaRex.PowerPoint.DefaultNotesSlide.xml");
        }

        public static XDocument DefaultTheme()
        {
            return LoadFrom("EvvaRex.PowerPoint.DefaultTheme.xml");
        }
    }
}
