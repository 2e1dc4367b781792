using BRIVIREN.PowerPoint.Compilation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BRIVIREN.PowerPoint
{
    /// <summary>
    /// ContentTypes entry file for OpenXML specification.
    /// Its path is fixed: "[Content_Types].xml".
    /// </summary>
    class ContentTypesXml : IMergeEntry, IRepairable
    {
        // Statically known defaults in case it's missing from ContentTypes.
        static readonly Dictionary<CIString, string> StaticallyKnownDefaults = new Dictionary<CIString, string>()
        {
            { "emf",  "image/x-emf" },
            { "jpeg", "image/jpeg" },
            { "jpg",  "image/jpg" },
            { "png",  "image/png" },
            { "tif",  "image/tiff" },
            { "wdp",  "image/vnd.ms-photo" },
            { "bmp",  "image/bmp" },
            { "gif",  "image/gif" }
        };

        // Statically known overrides in the worst case of their absence
        // (dangling overrides normally have to be resolved before they are required).
        static readonly Dictionary<ContentPathPattern, string> StaticallyKnownOverrides = new Dictionary<ContentPathPattern, string>()
        {
            { new ContentPathPattern( "ppt/slides/slide", ".xml" ),              "application/vnd.openxmlformats-officedocument.presentationml.slide+xml" },
            { new ContentPathPattern( "ppt/slideLayouts/slideLayout" , ".xml" ), "application/vnd.openxmlformats-officedocument.presentationml.slideLayout+xml" },
            { new ContentPathPattern( "ppt/slideMasters/slideMaster", ".xml" ),  "application/vnd.openxmlformats-officedocument.presentationml.slideMaster+xml" },
            { new ContentPathPattern( "ppt/tags/tag", ".xml" ),                  "application/vnd.openxmlformats-officedocument.presentationml.tags+xml" },
            { new ContentPathPattern( "ppt/notesMasters/notesMaster", ".xml" ),  "application/vnd.openxmlformats-officedocument.presentationml.notesMaster+xml" },
            { new ContentPathPattern( "ppt/notesSlides/notesSlide", ".xml" ),    "application/vnd.openxmlformats-officedocument.presentationml.notesSlide+xml" },
            // Binaries.
            { new ContentPathPattern( "ppt/activeX/activeX", ".bin" ),           "application/vnd.ms-office.activeX" },
            { new ContentPathPattern( "ppt/embeddings/oleObject", ".bin" ),      "application/vnd.openxmlformats-officedocument.oleObject" },
            { new ContentPathPattern( "ppt/printerSettings/printerSettings", ".bin" ), "application/vnd.openxmlformats-officedocument.presentationml.printerSettings" }
        };

        readonly XElement _types;
        public readonly DocumentEntry Entry;

        Dictionary<CIString, XElement> _lookupDefaultByExtension;
        Dictionary<CIString, XElement> _lookupOverrideByContentPath;

        public ContentTypesXml(DocumentEntry entry)
        {
            Entry = entry;
            _types = entry.XDocument.Root;
        }

        /// <summary>
        /// Drops every Override whose part name, without its leading '/', is no longer used;
        /// Overrides with no PartName are kept. The file is saved once at the end, and only if
        /// something was removed.
        /// </summary>
        public void RemoveUnusedOverrides(Func<CIString, bool> isFileNameUsed)
        {
            bool updated = false;
            // ToList takes a snapshot so elements can be removed while iterating.
            foreach (XElement t in _types.Elements(XNames.ContentTypeOverride).ToList())
            {
                var partName = t.AttributeValue("PartName");
                if (partName != null && !isFileNameUsed(partName.TrimStart('/')))
                {
                    t.Remove();
                    updated = true;
                }
            }
            if (updated)
            {
                // Clears the cached lookup so it is rebuilt from the pruned XML on next access.
                _lookupOverrideByContentPath = null;
                Entry.SaveXml();
            }
        }

        /// <summary>
        /// Only paths with no Override yet are considered, and only those matching a statically
        /// known pattern with an extension get one; any other path is left without an Override.
        /// </summary>
        public void AddMissingOverrides(IEnumerable<CIString> paths)
        {
            // For each binary file, we attempt to recover the override using
            // statically known overrides pattern and default.
            foreach (var path in paths)
            {
                if (!LookupOverrideByContentPath.ContainsKey(path))
                {
                    var p = ContentPathPattern.MakePattern(path);
                    if (p.HasExtension && StaticallyKnownOverrides.TryGetValue(p, out var known))
                    {
                        AddOverride(path, known);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Built lazily from the XML and then kept in step by the add methods. ToDictionary throws
        /// on a duplicate or missing Extension, so Repair has to run before first access.
        /// </summary>
        Dictionary<CIString, XElement> LookupDefaultByExtension => _lookupDefaultByExtension
            ?? (_lookupDefaultByExtension = _types.Elements(XNames.ContentTypeDefault)
                                        .ToDictionary(x => (CIString)x.AttributeValue("Extension")));

        /// <summary>
        /// Keys drop the leading '/', so "/ppt/slides/slide1.xml" is stored as
        /// "ppt/slides/slide1.xml". Duplicate or missing PartNames would throw here, which Repair
        /// prevents.
        /// </summary>
        Dictionary<CIString, XElement> LookupOverrideByContentPath => _lookupOverrideByContentPath
            ?? (_lookupOverrideByContentPath = _types.Elements(XNames.ContentTypeOverride)
                                        .ToDictionary(x => (CIString)x.AttributeValue("PartName").TrimStart( '/' )));

        /// <summary>
        /// Core merge logic: 
        /// each override/default (from incoming entry) that is missing on the destination must be added;
        /// each override/default (from incoming entry) that are different from those on the destination must be resolved;
        /// each resulting override actually refers to a file on the destination (or in the incoming entry).
        /// </summary>
        /// <param name="tracker">The merge stager that gives access to the destination document.</param>
        /// <returns>An action that resolves the conflicting defaults once the merge has completed.</returns>
        public Action MergeInto(IMergeStager tracker)
        {
            // The incoming entries are copied into the destination's registry, and its caches are
            // updated in place.
            var existing = tracker.Destination.ContentTypesXml;

            var deferred = new List<Action>();
            foreach (var typeDefault in LookupDefaultByExtension)
            {
                var contentType = typeDefault.Value.AttributeValue("ContentType");
                if (existing.LookupDefaultByExtension.TryGetValue(typeDefault.Key, out var e))
                {
                    if (e.AttributeValue("ContentType") != contentType)
                    {
                        // At the time of merging entries, we don't know yet where 
                        // media will end up in the destination document.
                        // So first, it has to complete, and we may have to compare
                        // the final new names with those obtained from the existing.
                        // In same cases, we may even have to reverse the priority:
                        // media of the destination will have to be renamed because
                        // of potential collision with those provided by the incoming.
                        var item = typeDefault;
                        // For a conflicting extension, every destination path with that extension
                        // and no Override gets an explicit Override to the incoming type. This
                        // runs only when the returned action is invoked, after media names are
                        // final.
                        deferred.Add(() =>
                        {
                            // Keys have no dot, so the key "png" gives the suffix ".png".
                            CIString ext = "." + item.Key;
                            foreach (var p in tracker.GetDestinationContentPaths().Where(p => p.EndsWith(ext)).Where(p => existing.TryGetOverride(p) == null))
                            {
                                existing.AddOverride(p, contentType);
                            }
                        });
                    }
                    // Nothing to do
                }
                else
                {
                    // Just add the extension / content type association.
                    existing.LookupDefaultByExtension[typeDefault.Key] = existing.AddElement(typeDefault.Value);
                }
            }
            foreach (var contentOverride in LookupOverrideByContentPath)
            {
                // Discarded parts are skipped so that no Override points at a file the destination
                // will not hold.
                if (!PowerPointPresentation.IsDiscarded(contentOverride.Key))
                {
                    // From repair, we know that path are unique in the Ci sense.
                    var remapped = tracker.GetDestinationContentPath(contentOverride.Key);
                    // An Override already present for the remapped path wins; the incoming one is
                    // dropped.
                    if (!existing.LookupOverrideByContentPath.ContainsKey(remapped))
                    {
                        // Copies the element so the incoming document's XML is left untouched.
                        var element = new XElement(contentOverride.Value);
                        element.SetAttributeValue("PartName", "/" + remapped);
                        existing.LookupOverrideByContentPath[remapped] = existing.AddElement(element);
                    }
                }
            }

            // The caller must invoke this action once all content has been placed.
            return () =>
            {
                foreach (var task in deferred)
                {
                    task();
                }
            };
        }

        public string TryGetOverride(CIString contentPath)
        {
            return LookupOverrideByContentPath.TryGetValue(contentPath, out var e)
                ? e.AttributeValue("ContentType")
                : null;
        }

        /// <summary>
        /// True if there is an Override for the path or a Default for the text after its last dot.
        /// For "a/b.PNG" it looks up the Default "PNG", which matches case-insensitively through
        /// CIString keys.
        /// </summary>
        public bool HasContentTypeFor(CIString contentPath)
        {
            if (LookupOverrideByContentPath.ContainsKey(contentPath))
                return true;
            var s = (string)contentPath;
            var i = s.LastIndexOf('.');
            return i >= 0 && LookupDefaultByExtension.ContainsKey((CIString)s.Substring(i + 1));
        }

        public IEnumerable<CIString> OverridePartPaths()
        {
            return LookupOverrideByContentPath.Keys;
        }

        /// <summary>
        /// Throws if the path has no Override; use TryGetOverride when it may be absent.
        /// </summary>
        public string GetOverride(CIString contentPath)
        {
            return LookupOverrideByContentPath[contentPath].AttributeValue("ContentType");
        }

        /// <summary>
        /// Does nothing if an Override already exists, so an existing type is never replaced; use
        /// ChangeOverride for that.
        /// </summary>
        public void AddOverride(CIString contentPath, string type)
        {
            if (!LookupOverrideByContentPath.ContainsKey(contentPath))
            {
                var element = new XElement(XNames.ContentTypeOverride,
                    new XAttribute("PartName", "/" + contentPath),
                    new XAttribute("ContentType", type));

                LookupOverrideByContentPath[contentPath] = AddElement(element);
                Entry.SaveXml();
            }
        }

        public void ChangeOverride(CIString contentPath, string newType)
        {
            if (LookupOverrideByContentPath.TryGetValue(contentPath, out var item))
            {
                item.SetAttributeValue("ContentType", newType);
                Entry.SaveXml();
            }
        }

        /// <summary>
        /// Adds a new default content type based on the given extension - throws if unknown extension.
        /// </summary>
        /// <param name="extension">The extension. May or may not start with '.'</param>
        public void AddDefault(CIString extension)
        {
            // Strips every leading dot, so "..png" becomes "png".
            for (; extension.StartsWith("."); extension = extension.Substring(1)) ;
            if (LookupDefaultByExtension.ContainsKey(extension))
                return;
            if (!StaticallyKnownDefaults.TryGetValue(extension, out string contentType))
            {
                // Only the extensions in StaticallyKnownDefaults are accepted.
                throw new Exception("Unknown extension " + extension);
            }
            var element = new XElement(XNames.ContentTypeDefault,
                new XAttribute("Extension", extension.ToString()),
                new XAttribute("ContentType", contentType)
                );

            LookupDefaultByExtension[extension] = AddElement(element);
            Entry.SaveXml();
        }

        /// <summary>
        /// Appends to the root and saves. Callers must also record the element in the matching
        /// cache.
        /// </summary>
        private XElement AddElement(XElement element)
        {
            _types.Add(element);
            Entry.SaveXml();
            return element;
        }

        /// <summary>
        /// Keeps the first Override per PartName and the first Default per Extension, comparing
        /// case-insensitively. It also drops entries missing that attribute, which leaves the
        /// lookup builders free of duplicate keys.
        /// </summary>
        public void Repair()
        {
            var pathSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in _types.Elements(XNames.ContentTypeOverride).ToList())
            {
                var partName = t.AttributeValue("PartName");
                if (partName == null || pathSet.Contains(partName))
                {
                    t.Remove();
                    Entry.SaveXml();
                }
                else
                {
                    pathSet.Add(partName);
                }
            }

            // Extensions are case insensitives.
            var extensionSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in _types.Elements(XNames.ContentTypeDefault).ToList())
            {
                var extension = t.AttributeValue("Extension");
                if (extension == null || extensionSet.Contains(extension))
                {
                    t.Remove();
                    Entry.SaveXml();
                }
                else
                {
                    extensionSet.Add(extension);
                }
            }
        }

        public void Salvage()
        {
            Repair();
        }
    }
}
