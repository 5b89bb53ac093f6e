/*
 * Holds a process-wide controller that launches a help file, maps raw integers onto the plugin's
 * cut-mode and group-type enums, and decides whether an import from a running NovapointBase
 * process may go ahead. The import check compares the running executable's build number with a
 * minimum read from materialmap.xml beside this assembly. That minimum is read once and kept in a
 * static field, so later calls reuse it without touching the file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PluginReader.Properties;
using System.Diagnostics;

namespace Controller
{
    public class Controller
    {
        //Sington        
        private static Controller _instance = null;
        /// <summary>
        /// Cached build number from materialmap.xml: -1 means not read yet, 0 means the file was
        /// missing, and any other value is the minimum build required. A value of 0 written in the
        /// file is treated the same as a missing file.
        /// </summary>
        private static int nConfigFileBuildPart = -1;
        
        private string _helpFilePath;
        /// <summary>
        /// The first read creates a controller if none exists. Because the constructor also assigns
        /// itself here, the most recently constructed controller replaces any earlier one.
        /// </summary>
        public static Controller Instance
        {
            get
            {
                if (_instance == null) _instance = new Controller();
                return _instance;
            }
            set { _instance = value; }
        }

        private enum MISSING_FILE_STATUS
        {
            NOT_MISSING,
            MISSING_FIRST,
            MISSING_SECOND,
        }
        private Dictionary<string, string> _translations = new Dictionary<string, string>();

        public Controller()
        {
            Instance = this;
        }

        public string helpFilePath
        {
            get { return _helpFilePath; }
            set
            {
                _helpFilePath = value;
            }
        }

        /// <summary>
        /// Passes the stored path straight to Process.Start, so helpFilePath must be set before
        /// this is called.
        /// </summary>
        public void showHelp()
        {
            System.Diagnostics.Process.Start(_helpFilePath);
        }

        /// <summary>
        /// Only 0, 1 and 2 are mapped. Every other value falls through to NO_CUT, including the
        /// enum's own 3 to 6, so convertCutMode(4) yields NO_CUT rather than WELD_DONT_INSERT.
        /// </summary>
        public NovapointPlugin.CUT_MODE convertCutMode(int mode)
        {
            NovapointPlugin.CUT_MODE result = NovapointPlugin.CUT_MODE.NO_CUT;
            switch (mode)
            {
                case ((int)NovapointPlugin.CUT_MODE.NO_CUT): //0:
                    result = NovapointPlugin.CUT_MODE.NO_CUT;
                    break;
                case ((int)NovapointPlugin.CUT_MODE.CUT): //1:
                    result = NovapointPlugin.CUT_MODE.CUT;
                    break;
                case ((int)NovapointPlugin.CUT_MODE.WELD): //2:
                    result = NovapointPlugin.CUT_MODE.WELD;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Maps 0 to 9 one to one. Anything else returns OTHER_GROUP, for example 10
        /// (NOT_INITIALIZED) or a negative number.
        /// </summary>
        public NovapointPlugin.GROUP_TYPE convertGroupType(int mode)
        {
            NovapointPlugin.GROUP_TYPE result = NovapointPlugin.GROUP_TYPE.OTHER_GROUP;
            switch (mode)
            {
                case ((int)NovapointPlugin.GROUP_TYPE.OTHER_GROUP): //0
                    result = NovapointPlugin.GROUP_TYPE.OTHER_GROUP;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.SURFACE): //1
                    result = NovapointPlugin.GROUP_TYPE.SURFACE;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.BREAKLINE): //2
                    result = NovapointPlugin.GROUP_TYPE.BREAKLINE;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.NETWORK): //3
                    result = NovapointPlugin.GROUP_TYPE.NETWORK;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.ALIGNMENT): //4
                    result = NovapointPlugin.GROUP_TYPE.ALIGNMENT;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.CORRIDORS): //5
                    result = NovapointPlugin.GROUP_TYPE.CORRIDORS;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.AREAS):   //6
                    result = NovapointPlugin.GROUP_TYPE.AREAS;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.ASSEMBLY):    //7
                    result = NovapointPlugin.GROUP_TYPE.ASSEMBLY;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.SOLID):   //8
                    result = NovapointPlugin.GROUP_TYPE.SOLID;
                    break;
                case ((int)NovapointPlugin.GROUP_TYPE.POINT):   //9
                    result = NovapointPlugin.GROUP_TYPE.POINT;
                    break;
            }
            return result;
        }

        public static bool CanImportFromNovapoint()
        {
            // is NP running?
            Process[] pname = Process.GetProcessesByName("NovapointBase");
            // With no NovapointBase process running there is nothing to import from, so the check
            // fails at once.
            if (pname.Length == 0)
            {
                return false;
            }

            // which version is it?
            string filename = pname[0].MainModule.FileName;
            // When several instances are running, only the first process returned is inspected.
            FileVersionInfo FileVersion = pname[0].MainModule.FileVersionInfo;
            string fileversion = FileVersion.FileBuildPart.ToString(); 

            // Read materialmap.xml and check version information
            if (nConfigFileBuildPart == -1)
            {
                // Get the path of  DLL 
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                // The file is looked for in the folder of the executing assembly, not in the
                // working directory.
                string materialmap = System.IO.Path.GetDirectoryName(asm.Location) + "\\materialmap.xml";

                if (System.IO.File.Exists(materialmap))
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    // Clearing the resolver stops the loader from fetching external DTDs or
                    // entities referenced by the file.
                    doc.XmlResolver = null;
                    doc.Load(materialmap);

                    System.Xml.XmlNodeList NPBuildPartVersionToNodeList = doc.SelectNodes("/VM-MAP/NovapointBuildPartVersion");
                    // no entry found so leave it as is. So it can be overwritten!
                    if (NPBuildPartVersionToNodeList.Count == 0)
                    {
                        // Returning here skips caching, so a file without the version node is
                        // reread on every call and always allows the import.
                        return true;
                    }

                    // Get the version number from the xml file
                    nConfigFileBuildPart = Convert.ToInt32(NPBuildPartVersionToNodeList.Item(0).InnerText);
                }
                else
                {
                    // A missing file is cached as 0, which the comparison below treats as no
                    // restriction.
                    nConfigFileBuildPart = 0;
                }
            }

            // check for this version setting. Compare the number with the one from the xml file.
            if (nConfigFileBuildPart != -1 && nConfigFileBuildPart != 0)
            {
                // if the version from the dll is lesser then the one from the master installer, then do not let it getting overwritten!
                // build can still run if the materialmap does not exist!
                if (FileVersion.FileBuildPart < nConfigFileBuildPart)
                {
                    // Example: a running build of 1200 against a configured 1300 returns false,
                    // while a build of 1300 or higher reaches the final return true.
                    return false;
                }
            }
     
            return true;
        }
    }
}
