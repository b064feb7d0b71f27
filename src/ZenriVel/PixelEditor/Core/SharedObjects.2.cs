/*
 * Holds shared object collections in a static registry keyed by each collection's XML tag, and
 * persists them to one XML file at SharedXmlFileName. Save and Load only visit the registry, so a
 * collection is handled only once it has been registered through AddCollection. Save writes a
 * PixelEditor root carrying the current version and lets each collection write itself. Load hands
 * each matching element's subtree to its collection, adds a Default preview if none was loaded,
 * then initializes every collection. Reset moves the file aside and clears the collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using ZenriVel.DotNetShared;
using ZenriVel.PixelEditor.Effects;

namespace ZenriVel.PixelEditor.Core
{
    /***
     * This class is used to serialize/deserialize lists of shared objects such as global palettes
     ***/
    public static class SharedObjects
    {
        public static int CurrentVersion { get { return 1; } }
        /// <summary>
        /// Registering two collections with the same XmlTag makes Dictionary.Add throw.
        /// </summary>
        public static void AddCollection(ISharedObjectCollection collection) { collections.Add(collection.XmlTag, collection); }
        /// <summary>
        /// Load sets this from the root element's version attribute, and a missing attribute reads
        /// as 0.
        /// </summary>
        public static int FileVersion { get; private set; }
        public static readonly SharedObjectCollection<PreviewClass> previews = new SharedObjectCollection<PreviewClass>();
        public static readonly SharedObjectCollection<PaletteClass> palettes = new SharedObjectCollection<PaletteClass>();


        private static readonly Dictionary<string, ISharedObjectCollection> collections = new Dictionary<string, ISharedObjectCollection>();
        /// <summary>
        /// When this is false, Save returns without touching the file.
        /// </summary>
        public static bool SaveSettings = true;

        public static readonly string RootXmlTag = "PixelEditor";

        /// <summary>
        /// Write out all shared collections to the xml file
        /// </summary>
        public static void Save()
        {
            if (!SaveSettings) return;
            var filename = SharedXmlFileName;
            // The directory is created only when the file is absent; an existing directory is left
            // as it is.
            if (!File.Exists(filename))
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(filename, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(RootXmlTag);
                writer.WriteAttributeString("version", CurrentVersion.ToString());
                foreach (var iCollection in collections.Values) { iCollection.WriteXml(writer); }
                writer.WriteEndElement();                   // RootXmlTag
                writer.WriteEndDocument();
            }
        }

        public static string AddPreview(string previewName)
        {
            var pv = new PreviewClass();
            pv.Name = previewName;
            return previews.Add(pv);
        }

        public static string SharedXmlFileName { get; set; }

        public static string Reset()
        {
            var filename = SharedXmlFileName;
            // The backup name appends the date and the ten-thousandths of a second, not the time
            // of day. File.Move throws if the file is missing.
            var savename = filename + DateTime.Now.ToString("-yyyy-MM-dd-ffff");
            File.Move(filename, savename);
            foreach (var iCollection in collections.Values)
            {
                iCollection.ClearCollection();
            }
            return savename;
        }

        /// <summary>
        /// Reads in all shared collections from the xml file
        /// </summary>
        public static bool Load()
        {
            var filename = SharedXmlFileName;
            var exists = File.Exists(filename);
            if (exists)
            {
                using (XmlReader reader = XmlReader.Create(filename))
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            // A registered tag reads its whole element through a subtree reader,
                            // and continue skips the root-tag check.
                            if (collections.ContainsKey(reader.Name))
                            {
                                using (var sub = reader.ReadSubtree())
                                {
                                    collections[reader.Name].ReadXmlObject(sub);
                                }
                                continue;
                            }
                            switch (reader.Name)
                            {
                                case "PixelEditor":
                                    FileVersion = Convert.ToInt32(reader.GetAttribute("version"));
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

            }

            // This runs whether or not a file was read, so a preview named Default is added
            // whenever none were loaded.
            if (previews.Count == 0)
            {
                var pv = new PreviewClass();
                pv.Name = "Default";
                previews.Add(pv);
            }

            // Initialization runs after loading and after the default preview is added, so each
            // collection sees the loaded contents.
            foreach (var iCollection in collections.Values)
            {
                iCollection.InitCollection();
            }
            // The return value reports whether the file existed, not whether anything was read
            // from it.
            return exists;
        }
    }
}
