/*
 * Reads an update package named update.dat, which sits beside the entry assembly, and exposes its
 * contents to the rest of the patcher. LoadUpdateData must run first: it opens the package as a
 * zip, parses its update.xml manifest and keeps both in static fields. The properties read
 * attributes of the manifest element, and GetUpdateSet hands out one stream per other zip entry.
 * ReleaseUpdateSet closes those streams, and UnloadUpdateData closes the zip and clears the shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Eto.Forms;
using Eto.Drawing;

namespace MacPatcher
{
    /// <summary>
    /// Provides information about the update program and the files to update.
    /// </summary>
    static class UpdateData
    {
        private static ZipFile updateZip;
        private static XmlDocument updateXML;

        // Open the zip file and read the xml manifest
        public static bool LoadUpdateData()
        {
            try
            {
                string location = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string patchPath = location + "/update.dat";

                if (!File.Exists(patchPath))
                {
                    // The format's {0} is filled with the literal "File not found", so that text
                    // appears as the reported error.
                    MessageBox.Show(
                        string.Format("Update aborted! The following error occurred:\n\n{0}\n\nThe file \"update.dat\" could not be found. Download the patch again and retry the update process.", "File not found", Program.appName),
                        "Update - Error",
                        MessageBoxButtons.OK,
                        MessageBoxType.Information,
                        MessageBoxDefaultButton.Default
                    );
                    return false;
                }

                // The zip stays open after this method returns, because GetUpdateSet reads entry
                // streams from it later.
                updateZip = new ZipFile(patchPath);
                ZipEntry entry = updateZip.GetEntry("update.xml");
                updateXML = new XmlDocument();
                // Any failure while opening the zip, finding the entry or parsing the XML falls
                // into the catch below, which shows the exception message and returns false.
                using (Stream stream = updateZip.GetInputStream(entry))
                using (StreamReader reader = new StreamReader(stream))
                    updateXML.Load(reader);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format("Update aborted! The following error occurred:\n\n{0}\n\nThe update program may be corrupted. Download the patch again and retry the update process.", ex.Message, Program.appName),
                    "Update - Error",
                    MessageBoxButtons.OK,
                    MessageBoxType.Information,
                    MessageBoxDefaultButton.Default
                );
                return false;
            }
        }

        public static void UnloadUpdateData()
        {
            // Checking for null lets this run before loading or more than once.
            if (updateZip != null) updateZip.Close();
            updateZip = null;
            updateXML = null;
        }

        // Name of the application to update, as defined in the Xml file
        public static string ApplicationName
        {
            get
            {
                if (updateXML == null) return null;

                // These getters, unlike IsBreakingUpdate, expect both the manifest element and the
                // attribute to exist; if either is absent, dereferencing the null result throws
                // NullReferenceException.
                return updateXML.SelectSingleNode("//manifest").Attributes["appname"].Value;
            }
        }

        // Directory name of the application to update, as defined in the Xml file
        public static string ApplicationDirectory
        {
            get
            {
                if (updateXML == null) return null;

                return updateXML.SelectSingleNode("//manifest").Attributes["appdir"].Value;
            }
        }

        // App build platform
        public static string ApplicationPlatform
        {
            get
            {
                if (updateXML == null) return null;

                return updateXML.SelectSingleNode("//manifest").Attributes["platform"].Value;
            }
        }

        public static string UpdateToVersion
        {
            get
            {
                if (updateXML == null) return null;

                return updateXML.SelectSingleNode("//manifest").Attributes["version"].Value;
            }
        }

        // Check to see if this update is a breaking update
        public static bool IsBreakingUpdate
        {
            get
            {
                if (updateXML == null) return false;

                var node = updateXML.SelectSingleNode("//manifest");
                if (node == null) return false;

                var attrib = node.Attributes["breaking"];
                if (attrib == null) return false;

                bool val;
                // TryParse leaves val false when parsing fails, so a value such as "yes" counts as
                // non-breaking, while "true" or "True" counts as breaking.
                bool.TryParse(attrib.Value, out val);

                return val;
            }
        }


        // Load the contents of the update pack as streams, in a dictionary
        public static Dictionary<string, System.IO.Stream> GetUpdateSet()
        {
            if (updateZip == null) return null;

            Dictionary<string, Stream> resources =
                new Dictionary<string, Stream>(8, StringComparer.Ordinal);

            foreach (ZipEntry entry in updateZip)
            {
                // Keys drop the directory and extension, so "lib/Core.dll" becomes "Core"; two
                // entries that reduce to the same key make Add throw. Returned streams stay open
                // and belong to the caller.
                if (entry.Name != "update.xml")
                    resources.Add(Path.GetFileNameWithoutExtension(entry.Name), updateZip.GetInputStream(entry));
            }
            return resources;
        }

        /// <summary>
        /// The parameter is passed by ref so that the caller's variable is set to null once every
        /// stream is closed.
        /// </summary>
        public static void ReleaseUpdateSet(ref Dictionary<string, Stream> resourceSet)
        {
            if (resourceSet == null) return;

            foreach (KeyValuePair<string, Stream> pair in resourceSet)
            {
                pair.Value.Close();
                pair.Value.Dispose();
            }
            resourceSet.Clear();
            resourceSet = null;

            GC.Collect();
        }
    }
}
