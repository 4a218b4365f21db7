/*
 * Holds the program's branding names and cache paths behind one shared Settings instance. The
 * cache paths come from Features.xml. LoadFeaturesXML must return true before UpdatePaths runs,
 * because UpdatePaths reads the document that the load stores. Each cache path is a fixed
 * subfolder of the folder that document names.
 */
using System;
using System.IO;
using System.Xml;

namespace Dalvonia
{
    // ------------------------------------------------------------------------
    public class BrandingVars
    {
        /// <summary>
        /// Both names feed the cache folder name and the application-data path of Features.xml, so
        /// changing either one moves where both are looked for.
        /// </summary>
        public string CompanyName = "Zenmevio";
        public string ProductName = "Dalvonia";
    }

    // ------------------------------------------------------------------------
    public class DalvoniaPaths
    {
        public string BackupCacheDirectory;
        public string DeDupTempFolderPath;
        public string ThumbsCacheFolderPath;
    }

    // ------------------------------------------------------------------------
    public class Settings
    {
        /// <summary>
        /// Created on the first GetInstance call; every later call returns the same object, so all
        /// callers share its fields.
        /// </summary>
        private static Settings s_Instance;

        private XmlDocument m_FeaturesXML;

        public BrandingVars _brandingVars = new BrandingVars();
        public DalvoniaPaths _DalvoniaPaths = new DalvoniaPaths();

        // --------------------------------------------------------------------
        public static Settings GetInstance()
        {
            if ( s_Instance == null )
                s_Instance = new Settings();

            return s_Instance;
        }

        // --------------------------------------------------------------------
        // The cache folder's name at each fixed drive's root.
        public string DalvoniaCacheDirName
        {
            // For a product name of P this yields "_PCache".
            get { return "_" + _brandingVars.ProductName + "Cache"; }
        }

        // --------------------------------------------------------------------
        // Loads Features.xml from the product's folder in the user's application data. False when
        // the file is missing or not well-formed.
        public bool LoadFeaturesXML()
        {
            string L_Path = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), _brandingVars.CompanyName, _brandingVars.ProductName, "Features.xml" );

            try
            {
                var L_Document = new XmlDocument();
                L_Document.Load( L_Path );
                // The document is kept only after Load succeeds, so a failed load leaves any
                // earlier document in place.
                m_FeaturesXML = L_Document;
                return true;
            }
            catch ( Exception )
            {
                return false;
            }
        }

        // --------------------------------------------------------------------
        // Sets the cache paths from the cache folder that the loaded Features.xml names.
        public void UpdatePaths()
        {
            // Needs a loaded document with a /Features/CacheFolder element, or there is no node to
            // read and the access throws. Example: a CacheFolder of /tmp/c gives
            // /tmp/c/BackupCache, /tmp/c/DeDupTemp and /tmp/c/ThumbsCache.
            string L_CacheFolder = m_FeaturesXML.SelectSingleNode( "/Features/CacheFolder" ).InnerText;

            _DalvoniaPaths.BackupCacheDirectory = Path.Combine( L_CacheFolder, "BackupCache" );
            _DalvoniaPaths.DeDupTempFolderPath = Path.Combine( L_CacheFolder, "DeDupTemp" );
            _DalvoniaPaths.ThumbsCacheFolderPath = Path.Combine( L_CacheFolder, "ThumbsCache" );
        }
    }
}
