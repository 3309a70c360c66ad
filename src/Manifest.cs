/*
 * Holds the manifest as plain data classes whose public fields JavaScriptSerializer fills by name
 * from the JSON keys. The server section, the client and launcher packages and the per-file list
 * each carry the values the Updater compares when it checks and fetches files.
 */
using System.Collections.Generic;

namespace DrataVan
{
    // manifest.json at the update source, as JavaScriptSerializer reads it.
    public class Manifest
    {
        public ManifestServer server;
        public string clientVersion;
        public ManifestPackage client;
        public ManifestPackage launcher;
        /// <summary>
        /// Starts as an empty list, so a manifest with no files key still gives an empty list.
        /// </summary>
        public List<ManifestFile> files = new List<ManifestFile>();
        public string filesBase;
        public string moveTo;
    }

    public class ManifestServer
    {
        public string name;
        public string ip;
        public int port;
    }

    public class ManifestPackage
    {
        public string version;
        public string file;
        /// <summary>
        /// Holds the value Updater.Sha256 gives for the package file, as the self-update test
        /// builds it.
        /// </summary>
        public string sha256;
        public long size;
    }

    public class ManifestFile
    {
        public string name;
        public long size;
        public string sha256;
    }
}
