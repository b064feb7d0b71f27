/*
 * Holds the program-wide shared settings collections and saves them all to, or loads them all
 * from, one XML file at SharedXmlFileName. Collections register themselves by XML tag through
 * AddCollection. Load hands each matching element's subtree to the registered collection, then
 * initialises every collection. SharedXmlFileName must be set before Save, Load or Reset is
 * called.
 */
using System;
using System.IO;
using System.Xml;
using ZenriVel.PixelEditor.Effects;
using ZenriVel.DotNetShared;
using System.Collections.Generic;

namespace ZenriVel.PixelEditor.Core
{
    public static class SharedObjects
    {
        private static readonly Dictionary<string, ISharedObjectCollection> collections = new Dictionary<string, ISharedObjectCollection>();
        public static readonly SharedObjectCollection<PreviewClass> previews = new SharedObjectCollection<PreviewClass>();
        public static readonly SharedObjectCollection<PaletteClass> palettes = new SharedObjectCollection<PaletteClass>();
        /// <summary>
        /// When false, Save does nothing, so changes stay in memory only.
        /// </summary>
        public static bool SaveSettings = true;
        public static readonly string RootXmlTag = "PixelEditor";

        static SharedObjects()
        {
            AddCollection(previews);
            AddCollection(palettes);
        }

        public static int CurrentVersion
        {
            get { return 1; }
        }

        public static void AddCollection(ISharedObjectCollection collection)
        {
            // The XML tag is the key used to route elements during Load. Registering a second
            // collection with the same tag throws.
            collections.Add(collection.XmlTag, collection);
        }

        public static int FileVersion { get; private set; }

        public static void Save()
        {
            if (!SaveSettings)
                return;
            string xmlFilename = SharedXmlFileName;
            // Creates the folder only when the file is missing; an existing file is overwritten.
            if (!File.Exists(xmlFilename))
            {
                string dir = Path.GetDirectoryName(xmlFilename);
                Directory.CreateDirectory(dir);
            }
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(xmlFilename, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement(RootXmlTag);
                writer.WriteAttributeString("version", CurrentVersion.ToString());
                foreach (ISharedObjectCollection sharedObject in collections.Values)
                    sharedObject.WriteXml(writer);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        public static string AddPreview(string previewName)
        {
            PreviewClass preview = new PreviewClass();
            preview.Name = previewName;
            return previews.Add(preview);
        }

        public static string SharedXmlFileName { get; set; }

        public static string Reset()
        {
            string sharedXmlFilename = SharedXmlFileName;
            // The backup name adds the year, month, day and ten-thousandths of a second to the
            // file name. Move throws if the settings file does not exist.
            string backup = sharedXmlFilename + DateTime.Now.ToString("-yyyy-MM-dd-ffff");
            File.Move(sharedXmlFilename, backup);
            // Clears every registered collection after the file is moved aside, so the next Save
            // writes only what is added from then on.
            foreach (ISharedObjectCollection col in collections.Values)
                col.ClearCollection();
            return backup;
        }

        public static bool Load()
        {
            string xmlFilename = SharedXmlFileName;
            bool fileFound = File.Exists(xmlFilename);
            if (fileFound)
            {
                using (XmlReader reader = XmlReader.Create(xmlFilename))
                {
                    while (reader.Read())
                    {
                        if (!reader.IsStartElement())
                            continue;
                        // Matching registered tags is checked before the root tag. Each collection
                        // reads only its own subtree, so its child elements are not routed again
                        // in this loop.
                        if (collections.ContainsKey(reader.Name))
                        {
                            using (XmlReader subTree = reader.ReadSubtree())
                                collections[reader.Name].ReadXmlObject(subTree);
                            continue;
                        }
                        if (reader.Name == RootXmlTag)
                            FileVersion = Convert.ToInt32(reader.GetAttribute("version"));
                    }
                }
            }
            // the following is just in case the previews got messed up somehow.
            if (previews.Count == 0)
                AddPreview("Default");
            // Runs even when the file was not found, so collections are always initialised, on
            // empty contents if need be.
            foreach (ISharedObjectCollection sharedObject in collections.Values)
                sharedObject.InitCollection();
            
            return fileFound;
        }
    }
}
