/*
 * Loads the features of one Novapoint task through NDAPI into lists of surfaces, meshes,
 * breaklines, areas and point features, groups them by feature type name with one material per
 * group, and hands them out one object per call through the getNext methods. Static members hold
 * the active DcmConfiguration, convert it to and from a pipe-delimited 'key;value' string, and
 * cache loaded models so that ConfigDialog and setConfiguration can reuse a task already read.
 * NovapointRead has to run first: it empties the lists, converts each feature (through
 * ExtractGeometry when geometry is loaded), registers every object with UpdateMaterialAndGroup,
 * and then drops groups and materials that no feature refreshed. Every getNext method except
 * getNextTaskGroup moves the single iteratorIndex cursor and resets it to zero when it runs out,
 * so one enumeration must finish before another begins. getNextInfo fills the info-index maps that
 * the surface, area, breakline and point iterators read back.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using Vianova.Novapoint.Service;
using NDAPI = Vianova.Novapoint.NDAPI.DCM_NDAPI;

using System.IO;
using System.Diagnostics;
using Vianova.Novapoint.Service.Commands;
using Vianova.Novapoint.Service.Geometry;
using NovapointPlugin;
using Color = System.Drawing.Color;
using FeatureInfo = Vianova.Novapoint.Service.Commands.GetFeatureCommandResult.FeatureInfo;

namespace PluginReader
{
    /// <summary>
    /// Holds one loaded task: instance lists of extracted geometry, groups and materials, and an
    /// iteration cursor. The static members coordinate the configuration and the cache of loaded
    /// instances across calls.
    /// </summary>
    public class PresenterDesign3D
    {
        /// <summary>
        /// Set by many failure paths just before they return false. Nothing here clears it on
        /// success, so it can still hold an older message.
        /// </summary>
        public static string LastErrorMessage;
        /// <summary>
        /// Cache of loaded models. ConfigDialog adds entries keyed by the task file name, while
        /// setConfiguration with a build started looks up and adds under the serialized
        /// configuration string returned by getConfiguration, so the same task can sit under two
        /// keys. Entries are only ever added here.
        /// </summary>
        public static Dictionary<string,PresenterDesign3D> models =new Dictionary<string,PresenterDesign3D>();
        /// <summary>
        /// The model the dialogs and a build work on. setConfiguration resets it to null and then
        /// refills it from models, and ConfigDialog reads a new task only while it is null.
        /// </summary>
        public static PresenterDesign3D lastSelectedModel = null;

        /// <summary>
        /// The active configuration. setConfiguration's parse replaces it entirely, as does
        /// ConfigDialog when the user confirms, and getConfiguration serializes it.
        /// </summary>
        public static DcmConfiguration currentConfig = new DcmConfiguration();

        /// <summary>
        /// Task path of this model. GetChildTask skips child tasks whose name equals it, and
        /// GetAllTask keeps only the task-list entry built from it.
        /// </summary>
        public string modelName;
        /// <summary>
        /// Main group taken from the configuration. setConfiguration assigns it both before and
        /// after the silent read, so the configured value is what remains.
        /// </summary>
        public string mainGroupName;

        #region Configuration
        /// <summary>
        /// Runs the interactive setup on a clone of currentConfig, so cancelling either dialog
        /// leaves the active configuration untouched. When no model is selected yet, it first shows
        /// the read form with UI allowed, merges the groups that form returns into the clone and
        /// caches the model. It then opens the Controller dialog on the clone and, on OK, adopts
        /// that dialog's configuration and caches its model. Returns false if either dialog closes
        /// with anything other than OK.
        /// </summary>
        public static bool ConfigDialog()
        {
            // Turns on themed rendering for the WinForms dialogs shown below; it only affects
            // controls created after the call.
            System.Windows.Forms.Application.EnableVisualStyles();

            DcmConfiguration configResult = (DcmConfiguration)currentConfig.Clone();
            if (lastSelectedModel == null)
            {
                using (var form = new ReadDCMProgressBarForm())
                {
                    // Seed the read form with the configured task, main group and group list. The
                    // null-coalesce keeps the form's model name from being null.
                    form.modelName = configResult.Filename ?? string.Empty;
                    form.bAllowUIToBeShown = true;
                    form.model2Load = new PresenterDesign3D();
                    form.model2Load.modelName = configResult.Filename;
                    form.model2Load.mainGroupName = configResult.MainGroup;
                    form.model2Load.groups = configResult.groups;
                    if (DialogResult.OK != form.ShowDialog())
                        return false;
                    
                    // Read back what the form left in the model: the chosen task becomes both
                    // Filename and Description, and the main group comes from the form rather than
                    // from the model.
                    var m = form.model2Load;
                    configResult.Filename = m.modelName;
                    configResult.Description = m.modelName;
                    configResult.MainGroup = form.mainGroup;
                    
                    // Merge by group name. A group unknown to the configuration is added as is;
                    // for a group already present, only an empty materialName is filled from the
                    // read, so settings already in the configuration win. Example: a configured
                    // 'Road' with material 'Asphalt' keeps it, while a configured 'Kerb' with no
                    // material takes the material that was read.
                    for (int i = 0; i < m.groups.Count; i++)
                    {                        
                        var newGroup = m.groups[i];
                        var g = configResult.groups.Find(delegate(MgdPluginGroup gr)
                        {
                            return gr.name.Equals(newGroup.name);
                        });
                        if (g == null)
                        {
                            configResult.groups.Add(newGroup);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(g.materialName))
                                g.materialName = newGroup.materialName;
                        }
                    }
                    // Cache the freshly read model under the file name unless one is already
                    // stored there. Either way it becomes lastSelectedModel, so later calls skip
                    // the read form.
                    if (!models.ContainsKey(configResult.Filename))
                        models.Add(configResult.Filename, m);

                    lastSelectedModel = m;
                }
            }
            // The Controller dialog edits the clone and reports back through newconfig and
            // model2load. SupportsCutMode comes from the active configuration, not from the clone.
            Controller.Dialog d = new Controller.Dialog();
            d.newconfig = configResult;
            d.SupportsCutMode = currentConfig.SupportsCutMode;
            d.model2load = lastSelectedModel;

            if (d.ShowDialog() != DialogResult.OK)
                return false;

            // Only now does the edited configuration replace the active one. The model is cached
            // under its own modelName if no entry has that key yet.
            currentConfig = d.newconfig;
            if (!models.ContainsKey(d.model2load.modelName))
                models.Add(d.model2load.modelName, d.model2load);
            return true;
        }

        /// <summary>
        /// Parses strcfg into currentConfig and selects the matching cached model. With
        /// bBuildStarted false it only looks the model up by file name. With bBuildStarted true and
        /// no cached model, it reads the task without showing UI and caches it. If materialmap.xml
        /// sits next to the assembly, it then moves every surface whose feature type PID is not
        /// listed there into meshes3d. Any exception is caught, stored in LastErrorMessage and
        /// reported as false.
        /// </summary>
        public static bool setConfiguration(string strcfg, bool bBuildStarted)
        {
            try
            {
                // Cleared first so that a failed parse leaves no model selected. TryGetValue below
                // also sets it to null when the key is absent.
                lastSelectedModel = null;
                if (!getsetConfiguration(false, ref strcfg, ref currentConfig))
                    return false;

                string  sKey;
                // getConfiguration reserializes the configuration just parsed, so during a build
                // the cache key is the full pipe-delimited string, not only the file name.
                if (bBuildStarted)
                    sKey = getConfiguration();
                else
                    sKey = currentConfig.Filename;
                models.TryGetValue(sKey, out lastSelectedModel);

                if (bBuildStarted)
                {
                    var model = lastSelectedModel;
                    if (model == null)
                    {
                        // Build a model from the configuration and let the read form load it with
                        // bAllowUIToBeShown false. Any result other than OK aborts with an error
                        // naming the task.
                        model = new PresenterDesign3D();
                        model.modelName = currentConfig.Filename;
                        model.mainGroupName = currentConfig.MainGroup;
                        model.groups = currentConfig.groups;

                        System.Windows.Forms.Application.EnableVisualStyles();
                        using (var form = new ReadDCMProgressBarForm())
                        {
                            form.model2Load = model;
                            form.modelName = currentConfig.Filename;
                            form.bAllowUIToBeShown = false;
                            if (DialogResult.OK != form.ShowDialog())
                            {
                                LastErrorMessage = "Could not read task '" + currentConfig.Filename + "'";
                                return false;
                            }
                        }
                        // Re-applied after the read, and then the model is cached under sKey.
                        // Dictionary.Add would throw on a duplicate key into the outer catch, but
                        // TryGetValue above has just found the key absent.
                        model.mainGroupName = currentConfig.MainGroup;
                        models.Add(sKey, model);
                        lastSelectedModel = model;
                        #region surface filter
                        // The map is looked up in the directory of the executing assembly. Without
                        // the file, no surface is filtered and meshes3d stays as the read left it.
                        var assembly = Assembly.GetExecutingAssembly();
                        var currentPath = Path.GetDirectoryName(assembly.Location);
                        var mapFilePath = currentPath+"\\materialmap.xml";

                        if (File.Exists(mapFilePath))
                        {
                            var mapDoc = new XmlDocument();
                            // A null XmlResolver stops XmlDocument from resolving external
                            // resources, such as DTDs, that the map file references.
                            mapDoc.XmlResolver = null;
                            mapDoc.Load(mapFilePath);

                            // Collect the ids of /VM-MAP/surfacetype elements. Nodes without an id
                            // are ignored, a repeated id keeps its first text, and a non-numeric
                            // id makes Convert.ToInt32 throw, which fails the whole call.
                            var nodelistMap = mapDoc.SelectNodes("/VM-MAP/surfacetype");
                            var surfaceTypeList = new Dictionary<int,string>();
                            foreach (XmlNode node in nodelistMap)
                            {
                                XmlAttribute id = node.Attributes["id"];
                                if (id != null)
                                {
                                    var i = Convert.ToInt32(node.Attributes["id"].InnerText);
                                    if (!surfaceTypeList.ContainsKey(i))
                                    {
                                        surfaceTypeList.Add(i, node.InnerText);
                                    }
                                }
                            }

                            // Surfaces whose PID is absent from the map move to meshes3d. The walk
                            // runs from the end so that RemoveAt never shifts an element still to
                            // be visited; as a result, meshes3d holds them in reverse order.
                            // Example: unlisted surfaces A, B, C give meshes3d C, B, A.
                            model.meshes3d.Clear();
                            for (int i = model.surfaces.Count - 1; i >= 0; i--)
                            {
                                var id = model.surfaces[i].GetFeatureTypePID();
                                if (!surfaceTypeList.ContainsKey(id))
                                {
                                    model.meshes3d.Add(model.surfaces[i]);
                                    model.surfaces.RemoveAt(i);
                                }
                            }
                        }
                        #endregion
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Serializes currentConfig through the get branch of getsetConfiguration, which returns
        /// true whenever it completes. An exception from the XML serializer propagates to the
        /// caller instead of producing the empty string.
        /// </summary>
        public static string getConfiguration()
        {
            string strcfg = string.Empty;
            if (getsetConfiguration(true, ref strcfg, ref currentConfig))
                return strcfg;
            else
                return string.Empty;
        }

        /// <summary>
        /// Two-way converter between DcmConfiguration and a string of 'key;value' pairs separated
        /// by '|'. With bGet it writes strcfg from cfg. Otherwise it parses strcfg in two passes: a
        /// GroupData entry is deserialized into a new DcmConfiguration that replaces cfg, and then
        /// every entry whose key names a public instance field sets that field, so plain entries
        /// override values from the XML. It returns false only when the GroupData XML cannot be
        /// read.
        /// </summary>
        public static bool getsetConfiguration(bool bGet, ref string strcfg, ref DcmConfiguration cfg)
        {
            if (bGet)
            {
                // Example: Filename 'Roads/Main' and MainGroup 'Road' give
                // 'Filename;Roads/Main|Main group;Road|Description;...|GroupData;<xml>|', with the
                // whole configuration repeated as XML after GroupData.
                strcfg = "Filename;" + cfg.Filename + "|"
                         + "Main group;" + cfg.MainGroup + "|"
                         + "Description;" + cfg.Description + "|"
                         + "GroupData" + ";" 
                         + VdcModuleCommon.GenericsSerializer.ToXmlString(cfg)+ "|";
                return true;
            }
            else
            {
                // Split on '|' dropping empty entries, then each entry on the first ';' only, so a
                // value may itself contain ';'. Key comparison ignores spaces and case; for
                // example, 'Group Data' matches 'groupdata'.
                string[] cfgs = strcfg.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in cfgs)
                {                    
                    string[] kv = item.Split(new char[] { ';' }, 2);
                    if (kv.Length == 0)
                        continue;
                    else if (kv[0].Replace(" ", "").ToLower() == "groupdata" && !string.IsNullOrEmpty(kv[1]))
                    {
                        try
                        {
                            // cfg is replaced, not merged: the new object comes only from the XML
                            // plus the plain entries applied next. Because cfg is passed by ref,
                            // the caller's variable (currentConfig in setConfiguration) now refers
                            // to the new object.
                            cfg = (DcmConfiguration)VdcModuleCommon.GenericsSerializer.FromXmlString(kv[1], typeof(DcmConfiguration));
                        }
                        catch (Exception ex)
                        {
                            LastErrorMessage = "Group data configuration is not valid: " + ex.Message;
                            return false;
                        }
                        continue;
                    }
                }
                // Second pass: spaces are removed from the key and a public instance field is
                // matched ignoring case, so 'Main group' is looked up as 'Maingroup'. Keys with no
                // such field are skipped.
                foreach (var item in cfgs)
                {
                    FieldInfo f;
                    string[] kv = item.Split(new char[] { ';' }, 2);
                    if (kv.Length == 0)
                        continue;
                    else
                        f = typeof(DcmConfiguration).GetField(kv[0].Replace(" ", ""), BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.Public);
                    if (f != null)
                    {
                        // Convert.ChangeType turns the text into the field's type, e.g. '3' into
                        // an int field. Text that cannot be converted throws out of this method.
                        var v = Convert.ChangeType(kv[1], f.FieldType);
                        f.SetValue(cfg, v);
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Resolves a slash-separated task path against the DECITION_CONTROLS task tree. The last
        /// segment is the task name, and the segments before it, each followed by '/', form the
        /// category path handed to FindTask. For example, 'Roads/Main/Task1' gives path
        /// 'Roads/Main/' and name 'Task1', while 'Task1' gives an empty path. Returns false with
        /// LastErrorMessage set when NDAPI fails or nothing matches, including for an empty
        /// modelName.
        /// </summary>
        public static bool SelectTaskByName(string modelName, out TaskType selectedTask)
        {
            TaskType taskRoot;
            // GetTasks reports success as 1 here, unlike the feature calls in NovapointRead, which
            // use 0.
            int ret = NDAPI.Instance.GetTasks(NDAPI.TaskCategories.DECITION_CONTROLS, out taskRoot, false);
            if (ret != 1)
            {
                LastErrorMessage = "Could not get task list from Novapoint, error code: " + ret;
                selectedTask = null;
                return false;
            }
            selectedTask = null;
            if (modelName.Length > 0)
            {
                string[] subNames = modelName.Split('/');
                if (subNames.Length > 0)
                {
                    string path = string.Empty;
                    for (int i = 0; i < subNames.Length - 1; i++)
                        path += subNames[i] + "/";
                    selectedTask = FindTask(path, taskRoot, subNames[subNames.Length - 1]);
                }
            }

            if (null == selectedTask)
            {
                LastErrorMessage = "Task '" + modelName + "' was not found";
                return false;
            }
            return true;
        }

        #endregion Configuration
        #region Novapoint Task Access
        // Set to true to debug errors in one geometry (set breakpoint in DoTestOneRead
        private bool DoTestOneRead(List<KeyValuePair<string, List<int>>> featureIds, ref int iobj)
        {
            // Returning false keeps NovapointRead on its normal batching. Returning true would
            // make the loop read one feature per pass and leave after that first read.
            return false;
        }

        /// <summary>
        /// Flattens the task tree below parentTaskType into leaf paths joined with '/', starting
        /// from sParentTaskName. Children named exactly modelName are skipped along with their
        /// subtrees, and a child with its own children contributes only its leaves. Example: parent
        /// 'R' with child 'A' holding 't1' and 't2' yields 'R/A/t1' and 'R/A/t2'. Returns null for
        /// a null or empty name, a null parent or a null child list.
        /// </summary>
        private List<string> GetChildTask(string sParentTaskName, TaskType parentTaskType)
        {
            if (parentTaskType == null || sParentTaskName == null || sParentTaskName.Length == 0)
                return null;
            if (parentTaskType.ChildTaskTypes == null)
                return null;

            List<string> results = new List<string>();

            for (int i = 0; i < parentTaskType.ChildTaskTypes.Count; i++)
            {
                TaskType childTaskType = parentTaskType.ChildTaskTypes[i];
                if (childTaskType.Name.CompareTo(modelName) == 0)
                    continue;

                string str = sParentTaskName + "/" + childTaskType.Name;
                // Recurse into branches and add only non-empty results; a node with no children is
                // itself a leaf.
                if (childTaskType.ChildTaskTypes != null && childTaskType.ChildTaskTypes.Count > 0)
                {
                    List<string> childs = GetChildTask(str, childTaskType);
                    if (childs != null && childs.Count > 0)
                        results.AddRange(childs);
                }
                else
                    results.Add(str);
            }

            return results;
        }

        /// <summary>
        /// Builds the task path list for getNextTaskGroup from the leaf paths under the
        /// DECITION_CONTROLS root. When Novapoint reports a binder path, only the entry equal to
        /// root name + '/' + modelName is kept, prefixed with that binder path. For example, binder
        /// 'B', root 'R' and modelName 'T' leave just 'B/R/T' if 'R/T' was listed. Without a binder
        /// path, every leaf path is returned unprefixed.
        /// </summary>
        private List<string> GetAllTask()
        {
            List<string> filteredTaskGroup = new List<string>();
            string binderID = "";
            string strBinderPath = "";
            // Only the binder path is used from this call; the GetTasks call that follows
            // overwrites its return code.
            int ret = NDAPI.Instance.GetNpBinder(out binderID, out strBinderPath);
            TaskType rootTaskType;
            ret = NDAPI.Instance.GetTasks(NDAPI.TaskCategories.DECITION_CONTROLS, out rootTaskType, true);
            if (ret == 1 && rootTaskType != null && rootTaskType.ChildTaskTypes.Count > 0)
            {
                filteredTaskGroup.Add(rootTaskType.Name);
                // The root name added just above is discarded: GetChildTask's result replaces the
                // list, and if that result is null the method returns null.
                filteredTaskGroup = GetChildTask(rootTaskType.Name, rootTaskType);
            }
            if (filteredTaskGroup == null)
                return null;

            if (strBinderPath != null && strBinderPath.Length > 0)
            {
                string curTaskPath = rootTaskType.Name + "/" + modelName;
                // Indices of non-matching entries are collected first and removed afterwards,
                // highest first, so each RemoveAt leaves the lower indices still to be removed
                // unchanged. Example: removing 1 and 3 from five entries deletes 3, then 1.
                List<int> indexRemoved = new List<int>();
                for (int i = 0; i < filteredTaskGroup.Count; i++)
                {
                    if (curTaskPath != filteredTaskGroup[i])
                    {
                        indexRemoved.Add(i);
                        continue;
                    }
                    filteredTaskGroup[i] = strBinderPath + "/" + filteredTaskGroup[i];
                }
                indexRemoved.Sort(delegate(int i1, int i2)
                {
                    return i1.CompareTo(i2);
                });
                indexRemoved.Reverse();
                for (int i = 0; i < indexRemoved.Count; i++)
                {
                    filteredTaskGroup.RemoveAt(indexRemoved[i]);
                }
                return filteredTaskGroup;
            }
            return filteredTaskGroup;
        }

        /// <summary>
        /// Loads the task named modelName into this model's lists. With bLoadGeometry true, it
        /// fetches every feature with geometry in one NDAPI call and converts each through
        /// ExtractGeometry. With false, it reads attributes feature by feature and records one
        /// VMEGeometry per geometry type in listGeoms. Afterwards it drops groups and materials
        /// that no feature refreshed, numbers the remaining groups from 1 and refreshes
        /// listTaskName. Returns false on a lookup or NDAPI failure, on abort, or after showing any
        /// exception in a message box.
        /// </summary>
        public bool NovapointRead(string modelName, bool bLoadGeometry, IProcessCallback progress)
        {
            TaskType taskType = null;
            if (!SelectTaskByName(modelName, out taskType))
                return false;

            DateTime timebeginread = DateTime.Now;
            try
            {
                var featureIds = new List<KeyValuePair<int, string>>();
                var featureIds_1d = new List<KeyValuePair<string, List<int>>>();
                var dictPidToName = new Dictionary<string, string>();

                // These lists are emptied so a second read does not accumulate. Groups are kept
                // but marked not updated, so configured groups survive only if a feature of their
                // name appears again.
                breaklines.Clear();
                pointfeatures.Clear();
                surfaces.Clear();
                areas.Clear();
                meshes3d.Clear();
                listGeoms.Clear();

                materials.Clear();
                foreach (var mat in materials)
                    mat.bUpdated = false;
                foreach (var group in groups)
                    group.bUpdated = false;
                //Get id for input optimization                
                var ret = NDAPI.Instance.GetTaskResultFeatureIdsAndGeometryTypes(taskType.GUID, ref featureIds_1d, "SELECTION");
                // 0 means success for this NDAPI call. featureIds_1d then pairs each feature id
                // with the list of its geometry types.
                if (ret != 0)
                {
                    LastErrorMessage = "Could not get task '" + taskType.Name + " ' information";
                    return false;
                }

                progress.ReportProgress(0, featureIds_1d.Count);

                // ensure only every PID only is loaded once when reading only attributes
                // makes sense because on MGD side we do not care about the geometry, just whether is exists or not
                var loadedPids = new Dictionary<int, string>();

                // Attribute mode reads one feature per pass. Geometry mode sets the batch to the
                // whole feature count, so the loop body runs once and currentBatch then moves iobj
                // past the end.
                int batch = 1;
                if (bLoadGeometry)
                    batch = featureIds_1d.Count;
                int currentBatch = batch;
                for (int iobj = 0; iobj < featureIds_1d.Count; iobj += currentBatch)
                {
                    if (DoTestOneRead(featureIds_1d, ref iobj))
                    {
                        // test one read only
                        batch = 1;
                        currentBatch = 1;
                    }
                    var featureId = featureIds_1d[iobj].Key;
                    // In single-feature passes, a feature with no geometry types is skipped before
                    // any progress report; this also protects the Value[0] read below.
                    if (batch == 1)
                    {
                        if (featureIds_1d[iobj].Value.Count == 0)
                        {
                            continue;
                        }	
                    }

                    progress.ReportProgress(iobj, featureIds_1d.Count);

                    if (!bLoadGeometry)
                        progress.SetText(string.Format("{0} {1} {2}", (iobj + 1), ModelerServices._("of"), featureIds_1d.Count));
                    // Abort is checked once per pass, so in geometry mode it is checked only
                    // before the single bulk call.
                    if (progress.IsAborting)
                        return false;

                    // In attribute mode, a 24-character id whose first geometry type is not POINT
                    // is read only once per value parsed from characters 1 to 10; later ids with
                    // the same value are just mapped in dictPidToName and skipped. Example: two
                    // ids whose characters 1-10 read '0000012345' share a = 12345, so only the
                    // first is read. Ten digits above 2147483647 make Convert.ToInt32 throw, which
                    // ends the read through the catch below. Ids of any other length are always
                    // read.
                    if (!bLoadGeometry)
                    {
                        var geoType = featureIds_1d[iobj].Value[0];
                        if (geoType != (int)GeometryType.POINT)
                        {
                            int a=0, b=0, c=1;
                            if (featureId.Length == 24)
                            {
                                a = Convert.ToInt32(featureId.Substring(1, 10));
                                b = Convert.ToInt32(featureId.Substring(11, 10));
                                c = Convert.ToInt32(featureId.Substring(21, 3));
                                if (loadedPids.ContainsKey(a))
                                {
                                    dictPidToName.Add(featureId, loadedPids[a]);
                                    continue;
                                }
                                loadedPids.Add(a, string.Empty);
                            }
                        }
                    }
                    List<KeyValuePair<string, string>> attributes = null;
                    List<List<KeyValuePair<string, string>>> renderAttrs = null;
                    List<FeatureInfo> ret_list = null;
                    Geometry annoGeom = null;
                    // maxRead caps the batch at the features left. It matters only in geometry
                    // mode, where currentBatch takes its value to step iobj.
                    int maxRead = batch;
                    if (iobj + maxRead > featureIds_1d.Count)
                        maxRead = featureIds_1d.Count - iobj;
                    if (!bLoadGeometry)
                    {
                        ret = NDAPI.Instance.GetFeatureWithRenderInfo(null, taskType.GUID, featureId, false, true, false, ref attributes, ref renderAttrs, ref annoGeom);
                        if (ret != 0)
                        {
                            LastErrorMessage = "Could not feature information of " + featureId;
                            return false;
                        }
                    }
                    else
                    {

                        ret_list = new List<FeatureInfo>();
                        // A single call fetches all features of the task with their render info.
                        // The batch bookkeeping around it only ensures that the loop does not
                        // repeat the call.
                        ret = NDAPI.Instance.GetAllFeatureWithRenderInfo(taskType.GUID, true, true, true, ref ret_list);
                        currentBatch = maxRead;
                        if (ret != 0)
                        {
                            LastErrorMessage = "Could not get feature information of multiple objects";
                            return false;
                        }
                    }
                    if (!bLoadGeometry)
                    {
                        // One VMEGeometry per geometry type of the feature, all sharing the same
                        // render attributes and a type name taken from attributes[1]. Points whose
                        // appearance has a texture get the texture file name appended, so type
                        // 'Tree' with 'oak.png' becomes 'Tree_oak' and each symbol texture forms
                        // its own group.
                        foreach (var geoType in featureIds_1d[iobj].Value)
                        {
                            var featureGeo = new VMEGeometry();
                            featureGeo.GeoType = geoType;
                            featureGeo.renderAttrs = renderAttrs;
                            featureGeo.SetFeatureTypeId(featureId);
                            if (geoType == (int)GeometryType.POINT)
                            {
                                string texture;
                                string material;
                                Color color;
                                Color diffuse;
                                Color emission;
                                int cutMode;
                                bool bLoaded = featureGeo.GetAppearance(
                                    out texture,
                                    out color,
                                    out material,
                                    out emission,
                                    out diffuse,
                                    out cutMode);
                                if (texture.Length > 0)
                                    featureGeo.SetTypeInformation(attributes[1].Value + "_" + Path.GetFileNameWithoutExtension(texture), geoType);
                                else
                                    featureGeo.SetTypeInformation(attributes[1].Value, geoType);
                            }
                            else
                                featureGeo.SetTypeInformation(attributes[1].Value, geoType);

                            UpdateMaterialAndGroup(featureGeo);
                            listGeoms.Add(featureGeo);

                            if (!dictPidToName.ContainsKey(featureId))
                                dictPidToName.Add(featureId, featureGeo.FeatureTypeName);
                        }
                    }
                    else
                    {
                        // Every returned feature is converted here. The progress text counts
                        // against featureIds_1d, whose size can differ from ret_list's.
                        maxRead = ret_list.Count;
                        for (int idList = 0; idList < maxRead; idList++)
                        {
                            ExtractGeometry(ret_list[idList]);
                            progress.SetText(string.Format("{0} {1} {2}", (idList + 1), ModelerServices._("of"), featureIds_1d.Count));
                        }
                        // A full garbage collection is forced once per batch, which in geometry
                        // mode means once per read.
                        GC.Collect();
                    }
                    if(DoTestOneRead(featureIds_1d,ref iobj))
                    {
                        break;
                    }
                }
                // Drop materials and groups that no feature touched during this read. i steps back
                // after RemoveAt so the element shifted into slot i is still checked.
                for (int i = 0; i < materials.Count; i++)
                {
                    if (!materials[i].bUpdated)
                    {
                        materials.RemoveAt(i);
                        i--;
                    }
                }
                for (int i = 0; i < groups.Count; i++)
                {
                    if (!groups[i].bUpdated)
                    {
                        groups.RemoveAt(i);
                        i--;
                    }
                }
                // Task paths for getNextTaskGroup are rebuilt, and its cursor rewound, after every
                // successful read.
                listTaskName = GetAllTask();
                indexTaskGroup = 0;

                // Groups are numbered 1..n in list order; getNextGroup later renumbers them,
                // counting only selected groups.
                for (int i = 0; i < groups.Count; i++)
                    groups[i].groupIndex = i + 1;
                progress.ReportProgress(1, 1);
                TimeSpan timeUsed = DateTime.Now - timebeginread;
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;

            }
        }

        /// <summary>
        /// Flattens a geometry tree depth-first into listSingleGeo. A root that is not a
        /// multigeometry is added as is, nested multigeometries are expanded recursively, and null
        /// members are skipped, so the list ends up holding only leaf geometries in their original
        /// order.
        /// </summary>
        void ExtractGeoms(Geometry geoRoot, ref List<Geometry> listSingleGeo)
        {
            if (geoRoot == null)
                return;

            if ((uint)GeometryType.MULTIGEOMETRY
                != geoRoot.Type)
            {
                listSingleGeo.Add(geoRoot);
                return;
            }

            var igeo = geoRoot as NDAPI_MultiGeometry;

            foreach (var g in igeo.Geometries)
            {
                if (g == null)
                    continue;
                else if ((uint)GeometryType.MULTIGEOMETRY
                == g.Type)
                    ExtractGeoms(g, ref listSingleGeo);
                else
                {
                    listSingleGeo.Add(g);
                }
            }
        }

        /// <summary>
        /// Maps NDAPI geometry type names to group types. The three surface-like names all give
        /// SURFACE, and any other name, including null, gives OTHER_GROUP. The match is exact and
        /// case-sensitive.
        /// </summary>
        public static GROUP_TYPE ConvertGroupType(string FeatureType)
        {
            switch (FeatureType)
            {
                case "Polyline":
                    return GROUP_TYPE.BREAKLINE;
                case "TinSurface":
                    return GROUP_TYPE.SURFACE;
                case "Surface":
                    return GROUP_TYPE.SURFACE;
                case "Composite":
                    return GROUP_TYPE.SURFACE;

                case "Solid":
                    return GROUP_TYPE.SOLID;

                case "Point":
                    return GROUP_TYPE.POINT;

                default:
                    return GROUP_TYPE.OTHER_GROUP;
            }
        }

        /// <summary>
        /// Finds or creates the material named by the object's appearance and ties it to the group.
        /// VMEGeometry objects supply material, color and texture from GetAppearance, and a failed
        /// lookup throws. VMEArea objects take the first material of the modeler's list. With no
        /// material name nothing changes. The first object that names a material in a read sets its
        /// color and texture.
        /// </summary>
        private void UpdateMaterialInfo(object o, MgdPluginGroup group)
        {
            DCMMaterial mat = null;
            Color color = Color.Empty;
            string texture = string.Empty;
            string material = string.Empty;
            // The name lookup is rebuilt whenever its count differs from the materials list. This
            // picks up the clear at the start of a read and the removals at the end of this
            // method.
            if (this.materials.Count != lookupMaterial.Count)
            {
                lookupMaterial.Clear();
                foreach (var m in materials)
                    lookupMaterial.Add(m.name, m);
            }
            if (o is VMEGeometry)
            {
                var f = (VMEGeometry)o;
                Color emission = Color.Empty;
                Color diffuse = Color.Empty;
                int cutMode = 0;
                bool bLoaded = f.GetAppearance(
                            out texture,
                            out color,
                            out material,
                            out emission,
                            out diffuse,
                            out cutMode);
                if (!bLoaded)
                    throw new Exception("Failed to get appearance of '"+f.FeatureTypeName+"'");
            }
            if (o is VMEArea)
                material = ModelerServices.getMaterialList.Invoke().FirstOrDefault();

            if (string.IsNullOrEmpty(material))
                return;

            // New materials go into both the lookup and the list so the counts stay equal and the
            // next call does not rebuild the lookup.
            if (!lookupMaterial.TryGetValue(material, out mat))
            {
                mat = new DCMMaterial();
                mat.name = material;
                lookupMaterial.Add(material, mat);
                materials.Add(mat);
            }
            // The group keeps the first material assigned to it; a group whose materialName came
            // from the configuration is not changed here.
            if (string.IsNullOrEmpty(group.materialName))
                group.materialName = material;
            // Only NovapointRead resets bUpdated, so color and texture come from the first object
            // that names the material in each read.
            if (mat.bUpdated)
                return;
            mat.color = color;
            mat.texture = texture;
            mat.bUpdated = true;
            // A point group whose first material has no texture is removed together with that
            // material, so untextured point symbols produce neither a group nor a material.
            // Because the list counts changed, the lookups are rebuilt on the next call.
            if (group.type == GROUP_TYPE.POINT)
            {
                if (texture.Length == 0)
                {
                    groups.Remove(group);
                    materials.Remove(mat);
                }
                return;
            }
        }

        /// <summary>
        /// Assigns an extracted object to a group named after its FeatureTypeName and creates the
        /// group on first sight. The name is read by reflection, so any object with a public string
        /// property of that name works, and objects without one are ignored. The first object of a
        /// group in a read fixes the group's type and material; later objects with the same name
        /// return early.
        /// </summary>
        private void UpdateMaterialAndGroup(Object o)
        {
            if (this.groups.Count != lookupGroup.Count)
            {
                lookupGroup.Clear();
                foreach (var g in groups)
                    lookupGroup.Add(g.name, g);
            }
            var propInfo = o.GetType().GetProperty("FeatureTypeName", BindingFlags.Instance | BindingFlags.Public);
            if (propInfo == null)
                return;
            if (propInfo.PropertyType != typeof(string))
                return;
            var featureTypeName = (string)propInfo.GetValue(o, null);
            // Slashes and backslashes become underscores, so 'Road/Kerb' and 'Road\Kerb' both map
            // to group 'Road_Kerb'.
            featureTypeName = featureTypeName.Replace('/', '_');
            featureTypeName = featureTypeName.Replace('\\', '_');
            MgdPluginGroup group;
            if (!lookupGroup.TryGetValue(featureTypeName, out group))
            {
                group = new MgdPluginGroup();
                group.name = featureTypeName;
                groups.Add(group);
                lookupGroup.Add(featureTypeName, group);
            }
            if (group.bUpdated)
                return;
            GROUP_TYPE type = GROUP_TYPE.NOT_INITIALIZED;

            // The type comes from the object's class first: breaklines give BREAKLINE and areas
            // give AREAS. Any other VMEGeometry is classified from its geometry type name through
            // ConvertGroupType, and other objects leave the group type unchanged.
            if (type == GROUP_TYPE.NOT_INITIALIZED && o is VMEBreakline)
                type = GROUP_TYPE.BREAKLINE;

            if (type == GROUP_TYPE.NOT_INITIALIZED && o is VMEArea)
                type = GROUP_TYPE.AREAS;


            if (type != GROUP_TYPE.NOT_INITIALIZED)
            {
                group.type = type;
            }
            else
            {
                if (o is VMEGeometry)
                {
                    VMEGeometry s = o as VMEGeometry;
                    group.type = ConvertGroupType(s.GeometryTypeName());
                }
            }
            // Material handling may remove a point group from groups. bUpdated is still set on the
            // removed object, and the count check at the top rebuilds the lookup on the next call.
            UpdateMaterialInfo(o, group);
            group.bUpdated = true;

        }
        /// <summary>
        /// Converts one NDAPI feature into plugin objects and files each, through
        /// UpdateMaterialAndGroup, into breaklines, surfaces, areas or pointfeatures. Every object
        /// takes its type name from attributes[1] and copies all attributes into featureData.
        /// Top-level polylines and TIN surfaces are handled directly, and multigeometries are
        /// flattened so that each leaf is converted by type. Annotations, top-level grid surfaces
        /// and unlisted types produce nothing.
        /// </summary>
        private void ExtractGeometry(FeatureInfo featureInfo)
        {
            var geom = featureInfo.Geom;
            var geoType = (GeometryType)geom.Type;
            var attributes = featureInfo.Attributes;
            var renderAttrs = featureInfo.RenderInfos;
            // Check if the featurePID is in the feature atrributes
            bool bPIDInFeature = false;
            // Exactly five attributes means the fifth, attributes[4], holds the geometry GUID
            // passed to SetGeoGUID; with any other count no GUID is set.
            if (attributes.Count == 5)
                bPIDInFeature = true;
            switch (geoType)
            {
                case GeometryType.POLYLINE:
                    var line = geom as NDAPI_Polyline;

                    var brk = new VMEBreakline();
                    {
                        PolylineVertex lastVertex = new PolylineVertex();
                        // The bulge stored on a vertex describes the segment that starts there, so
                        // the check uses the previous vertex. Above 0.001 in magnitude, the
                        // segment to thisVertex is replaced by the points ArcUtil produces;
                        // otherwise thisVertex is added as a straight-line point. lastVertex
                        // starts as a fresh PolylineVertex, so the first vertex goes through the
                        // same test.
                        foreach (PolylineVertex thisVertex in line.Vertices)
                        {
                            const double EPSILON = 0.001;
                            if (Math.Abs(lastVertex.Bulge) > EPSILON)
                            {
                                ArcUtil arc = ArcUtil.BulgeToArc(lastVertex, thisVertex);
                                var geomtries = arc.GetGeomtry();
                                foreach (var p in geomtries)
                                    brk.points.Add(p);
                            }
                            else
                                brk.points.Add(new VMEPoint3d(thisVertex.X, thisVertex.Y, thisVertex.Z));
                            lastVertex = thisVertex;
                        }
                    }
                    brk.renderAttrs = renderAttrs;
                    brk.SetTypeInformation(attributes[1].Value, geoType);
                    for (var i = 0; i < attributes.Count; i++)
                        brk.featureData.Add(attributes[i].Key, attributes[i].Value);
                    if (bPIDInFeature)
                        brk.SetGeoGUID(attributes[4].Value);

                    UpdateMaterialAndGroup(brk);
                    breaklines.Add(brk);
                    break;

                // Leaves are converted one by one, each into its own object sharing this feature's
                // attributes and render info. geoType is reassigned to the leaf's type and used in
                // SetTypeInformation.
                case GeometryType.MULTIGEOMETRY:

                    var geos = new List<Geometry>();
                    ExtractGeoms(geom, ref geos);
                    foreach (var geo in geos)
                    {
                        geoType = (GeometryType)geo.Type;
                        switch (geoType)
                        {
                            case GeometryType.POINT:
                                {
                                    var ptGeo = geo as NDAPI_Point;

                                    VMEPointFeature pt = new VMEPointFeature();
                                    pt.renderAttrs = renderAttrs;
                                    pt.SetFeatureTypeId(featureInfo);
                                    pt.mLocation = new Point3d(ptGeo.X, ptGeo.Y, ptGeo.Z);

                                    string texture = string.Empty, material = string.Empty;
                                    Color color = Color.Empty, emission = Color.Empty, diffuse = Color.Empty;
                                    int cutMode = 0;
                                    bool loaded = pt.GetAppearance(out texture, out color, out material, out emission, out diffuse, out cutMode);

                                    // The same texture suffix rule as in the attribute-only read
                                    // applies: when pt.GeoType is POINT and a texture is set, the
                                    // name becomes '<type>_<texture file name>'.
                                    if (pt.GeoType == (int)GeometryType.POINT)//point symbol
                                    {
                                        if (texture.Length > 0)
                                            pt.SetTypeInformation(attributes[1].Value + "_" + Path.GetFileNameWithoutExtension(texture), geoType);
                                        else
                                            pt.SetTypeInformation(attributes[1].Value, geoType);

                                    }
                                    else
                                        pt.SetTypeInformation(attributes[1].Value, geoType);

                                    for (var i = 0; i < attributes.Count; i++)
                                        pt.featureData.Add(attributes[i].Key, attributes[i].Value);
                                    if (bPIDInFeature)
                                        pt.SetGeoGUID(attributes[4].Value);
                                    UpdateMaterialAndGroup(pt);
                                    pointfeatures.Add(pt);
                                }
                                break;
                            // Nested polylines use the same bulge-to-arc conversion as top-level
                            // ones and also pass the feature info to SetFeatureTypeId.
                            case GeometryType.POLYLINE:
                                {
                                    var polyline = geo as NDAPI_Polyline;
                                    var lineBrk = new VMEBreakline();
                                    lineBrk.renderAttrs = renderAttrs;
                                    lineBrk.SetFeatureTypeId(featureInfo);
                                    PolylineVertex lastVertex = new PolylineVertex();
                                    foreach (PolylineVertex thisVertex in polyline.Vertices)
                                    {
                                        const double EPSILON = 0.001;
                                        if (Math.Abs(lastVertex.Bulge) > EPSILON)
                                        {
                                            ArcUtil arc = ArcUtil.BulgeToArc(lastVertex, thisVertex);
                                            var geomtries = arc.GetGeomtry();
                                            foreach (var p in geomtries)
                                                lineBrk.points.Add(p);
                                        }
                                        else
                                            lineBrk.points.Add(new VMEPoint3d(thisVertex.X, thisVertex.Y, thisVertex.Z));
                                        lastVertex = thisVertex;
                                    }
                                    lineBrk.SetTypeInformation(attributes[1].Value, geoType);
                                    for (var i = 0; i < attributes.Count; i++)
                                        lineBrk.featureData.Add(attributes[i].Key, attributes[i].Value);
                                    if (bPIDInFeature)
                                        lineBrk.SetGeoGUID(attributes[4].Value);
                                    UpdateMaterialAndGroup(lineBrk);
                                    breaklines.Add(lineBrk);
                                    break;
                                }
                            // Design curves take the already computed vertices of ComputedCurve
                            // without bulge handling, are flagged isDesignCurve, and go into both
                            // breaklines and designCurves.
                            case GeometryType.DESIGNCURVE:
                                {
                                    var designcurve = geo as NDAPI_DesignCurve;
                                    var brkspl = new VMEBreakline();
                                    brkspl.renderAttrs = renderAttrs;
                                    brkspl.SetFeatureTypeId(featureInfo);
                                    brkspl.isDesignCurve = true;
                                    foreach (var p in designcurve.ComputedCurve.Vertices)
                                        brkspl.points.Add(new VMEPoint3d(p.X, p.Y, p.Z));
                                    brkspl.SetTypeInformation(attributes[1].Value, geoType);
                                    for (var i = 0; i < attributes.Count; i++)
                                        brkspl.featureData.Add(attributes[i].Key, attributes[i].Value);
                                    if (bPIDInFeature)
                                        brkspl.SetGeoGUID(attributes[4].Value);
                                    UpdateMaterialAndGroup(brkspl);
                                    breaklines.Add(brkspl);
                                    designCurves.Add(brkspl);
                                    break;
                                }
                            // Triangulates a regular grid. Cells are walked from row 1 and column
                            // 1 upward. Each cell's lower-left corner p1 is rotated by the grid
                            // direction; p2 lies one GridSize along that direction, p3 one
                            // GridSize across it, and p4 on the diagonal. Grid values are stored
                            // row by row, so index = row * numCols + col.
                            case GeometryType.GRIDSURFACE:
                                {
                                    var gridsurf = geo as NDAPI_GridSurface;
                                    VMESurface geoSurface = new VMESurface();
                                    geoSurface.renderAttrs = renderAttrs;
                                    geoSurface.index = surfaces.Count;
                                    geoSurface.SetTypeInformation(attributes[1].Value, geoType);
                                    geoSurface.SetFeatureTypeId(featureInfo);
                                    for (var i = 0; i < attributes.Count; i++)
                                        geoSurface.featureData.Add(attributes[i].Key, attributes[i].Value);
                                    if (bPIDInFeature)
                                        geoSurface.SetGeoGUID(attributes[4].Value);
                                    //Rows Columns
                                    var nGridSize = gridsurf.GridValues.Count;
                                    // alfa is the grid direction angle. For example,
                                    // DirectionVerter (0,1) gives 90 degrees, so columns run along
                                    // +Y and rows along -X.
                                    double alfa = Math.Atan2(gridsurf.DirectionVerter.Y, gridsurf.DirectionVerter.X);
                                    double cosAlfa = Math.Cos(alfa);
                                    double sinAlfa = Math.Sin(alfa);
                                    double x0 = 0; double y0 = 0;
                                    x0 = gridsurf.LowleftCorner.X;
                                    y0 = gridsurf.LowleftCorner.Y;
                                    int numRows = gridsurf.NumberOfRows;
                                    int numCols = gridsurf.NumberOfColumns;
                                    int[] tIndex = new int[4];
                                    int numNIndex = 0;

                                    Dictionary<int, VMEPoint3d> hashVpoints = new Dictionary<int, VMEPoint3d>();
                                    for (int irow = 1; irow < numRows; irow++)
                                    {
                                        for (int icol = 1; icol < numCols; icol++)
                                        {
                                            VMEPoint3d p1 = new VMEPoint3d(); VMEPoint3d p2 = new VMEPoint3d(); VMEPoint3d p3 = new VMEPoint3d(); VMEPoint3d p4 = new VMEPoint3d();
                                            // Worked example: x0=100, y0=50, GridSize 2, alfa 0,
                                            // numCols 3 and the cell irow=1, icol=1 give p1
                                            // (100,50), p2 (102,50), p3 (100,52) and p4 (102,52),
                                            // with indices 0, 1, 3 and 4.
                                            p1.x = x0 + gridsurf.GridSize * (icol - 1) * cosAlfa - gridsurf.GridSize * (irow - 1) * sinAlfa;
                                            p1.y = y0 + gridsurf.GridSize * (irow - 1) * cosAlfa + gridsurf.GridSize * (icol - 1) * sinAlfa;
                                            p2.x = p1.x + gridsurf.GridSize * cosAlfa;
                                            p2.y = p1.y + gridsurf.GridSize * sinAlfa;
                                            p3.x = p1.x - gridsurf.GridSize * sinAlfa;
                                            p3.y = p1.y + gridsurf.GridSize * cosAlfa;
                                            p4.x = p2.x - gridsurf.GridSize * sinAlfa;
                                            p4.y = p2.y + gridsurf.GridSize * cosAlfa;
                                            int index1 = (irow - 1) * numCols + icol - 1;
                                            int index2 = (irow - 1) * numCols + icol;
                                            int index3 = irow * numCols + icol - 1;
                                            int index4 = irow * numCols + icol;

                                            // Values not above -9000 count as missing and get no
                                            // point. A point created by an earlier cell is reused
                                            // through hashVpoints, so each grid node appears once
                                            // in trianglePoints under its grid index.
                                            if (!hashVpoints.ContainsKey(index1) && gridsurf.GridValues[index1] > -9000.0)
                                            {
                                                p1.z = gridsurf.GridValues[index1];
                                                p1.index = index1;
                                                hashVpoints.Add(index1, p1);
                                                Point trianglePoint = new Point();
                                                trianglePoint.point = p1;
                                                trianglePoint.pointIndex = index1;
                                                geoSurface.trianglePoints.Add(index1, trianglePoint);
                                            }
                                            if (!hashVpoints.ContainsKey(index2) && gridsurf.GridValues[index2] > -9000.0)
                                            {
                                                p2.z = gridsurf.GridValues[index2];
                                                p2.index = index2;
                                                hashVpoints.Add(index2, p2);
                                                Point trianglePoint = new Point();
                                                trianglePoint.point = p2;
                                                trianglePoint.pointIndex = index2;
                                                geoSurface.trianglePoints.Add(index2, trianglePoint);
                                            }
                                            if (!hashVpoints.ContainsKey(index3) && gridsurf.GridValues[index3] > -9000.0)
                                            {
                                                p3.z = gridsurf.GridValues[index3];
                                                p3.index = index3;
                                                hashVpoints.Add(index3, p3);
                                                Point trianglePoint = new Point();
                                                trianglePoint.point = p3;
                                                trianglePoint.pointIndex = index3;
                                                geoSurface.trianglePoints.Add(index3, trianglePoint);
                                            }
                                            if (!hashVpoints.ContainsKey(index4) && gridsurf.GridValues[index4] > -9000.0)
                                            {
                                                p4.z = gridsurf.GridValues[index4];
                                                p4.index = index4;
                                                hashVpoints.Add(index4, p4);
                                                Point trianglePoint = new Point();
                                                trianglePoint.point = p4;
                                                trianglePoint.pointIndex = index4;
                                                geoSurface.trianglePoints.Add(index4, trianglePoint);
                                            }
                                            // Collect the existing corners in the order 1, 2, 3,
                                            // 4. Three corners give one triangle; four give
                                            // (1,2,3) and (4,2,3), split along the p2-p3 diagonal;
                                            // fewer give none. In the example above all four
                                            // exist, giving triangles (0,1,3) and (4,1,3).
                                            numNIndex = 0;
                                            if (geoSurface.trianglePoints.ContainsKey(index1))
                                                tIndex[numNIndex++] = index1;
                                            if (geoSurface.trianglePoints.ContainsKey(index2))
                                                tIndex[numNIndex++] = index2;
                                            if (geoSurface.trianglePoints.ContainsKey(index3))
                                                tIndex[numNIndex++] = index3;
                                            if (geoSurface.trianglePoints.ContainsKey(index4))
                                                tIndex[numNIndex++] = index4;
                                            switch (numNIndex)
                                            {
                                                case 3:
                                                    {
                                                        VMETriangle triangle = new VMETriangle(tIndex[0], tIndex[1], tIndex[2]);
                                                        geoSurface.triangles.Add(triangle);
                                                    }
                                                    break;
                                                case 4:
                                                    {
                                                        VMETriangle triangle = new VMETriangle(tIndex[0], tIndex[1], tIndex[2]);
                                                        geoSurface.triangles.Add(triangle);
                                                        triangle = new VMETriangle(tIndex[3], tIndex[1], tIndex[2]);
                                                        geoSurface.triangles.Add(triangle);
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                    UpdateMaterialAndGroup(geoSurface);
                                    surfaces.Add(geoSurface);
                                    break;
                                }
                            // TIN leaf: indexes are read in consecutive triples, each forming one
                            // triangle. Vertices are shared through trianglePoints, keyed by
                            // vertex index, so a vertex used by several triangles becomes one
                            // Point.
                            case GeometryType.TINSURFACE:
                                {
                                    var tinSurface = new VMESurface();
                                    tinSurface.renderAttrs = renderAttrs;
                                    tinSurface.index = surfaces.Count;
                                    tinSurface.SetFeatureTypeId(featureInfo);
                                    var tinsurf = geo as NDAPI_TinSurface;
                                    var indexes = tinsurf.Indexes;
                                    var vertexes = tinsurf.Vertexes;
                                    int count = indexes.Count;
                                    tinSurface.SetTypeInformation(attributes[1].Value, geoType);
                                    for (var i = 0; i < attributes.Count; i++)
                                        tinSurface.featureData.Add(attributes[i].Key, attributes[i].Value);
                                    if (bPIDInFeature)
                                        tinSurface.SetGeoGUID(attributes[4].Value);
                                    for (int i = 0; i < count; i += 3)
                                    {
                                        int v1 = (int)indexes[i];
                                        int v2 = (int)indexes[i + 1];
                                        int v3 = (int)indexes[i + 2];
                                        VMETriangle triangle = new VMETriangle(v1, v2, v3);
                                        tinSurface.triangles.Add(triangle);
                                        Point p1 = null;
                                        Point p2 = null;
                                        Point p3 = null;
                                        if (!tinSurface.trianglePoints.ContainsKey(v1))
                                        {
                                            p1 = new Point();
                                            p1.point = new VMEPoint3d(vertexes[v1].X,
                                                vertexes[v1].Y,
                                                vertexes[v1].Z);
                                            p1.pointIndex = v1;
                                            tinSurface.trianglePoints.Add(v1, p1);
                                        }
                                        else
                                            p1 = (Point)tinSurface.trianglePoints[v1];
                                        if (!tinSurface.trianglePoints.ContainsKey(v2))
                                        {
                                            p2 = new Point();
                                            p2.point = new VMEPoint3d(vertexes[v2].X,
                                                vertexes[v2].Y,
                                                vertexes[v2].Z);
                                            p2.pointIndex = v2;
                                            tinSurface.trianglePoints.Add(v2, p2);
                                        }
                                        else
                                            p2 = (Point)tinSurface.trianglePoints[v2];
                                        if (!tinSurface.trianglePoints.ContainsKey(v3))
                                        {
                                            p3 = new Point();
                                            p3.point = new VMEPoint3d(vertexes[v3].X,
                                                vertexes[v3].Y,
                                                vertexes[v3].Z);
                                            p3.pointIndex = v3;
                                            tinSurface.trianglePoints.Add(v3, p3);
                                        }
                                        else
                                            p3 = (Point)tinSurface.trianglePoints[v3];

                                        // A vertex with z below -10000 marks the whole surface
                                        // invalid and stops the scan. Such a surface is neither
                                        // grouped nor added.
                                        if (p1.point.z < -10000)
                                        {
                                            tinSurface.inValideZ = true;
                                            break;
                                        }
                                        if (p2.point.z < -10000)
                                        {
                                            tinSurface.inValideZ = true;
                                            break;
                                        }
                                        if (p3.point.z < -10000)
                                        {
                                            tinSurface.inValideZ = true;
                                            break;
                                        }
                                    }

                                    if (!tinSurface.inValideZ)
                                    {
                                        UpdateMaterialAndGroup(tinSurface);
                                        surfaces.Add(tinSurface);
                                    }
                                    break;
                                }
                            // A bounded surface becomes a VMEArea. The outer ring and each inner
                            // ring are copied only when they are plain polylines, vertex by vertex
                            // without bulge arcs, and inner rings are stored as breaklines inside
                            // the area.
                            case GeometryType.BOUNDEDSURFACE:
                                {
                                    var bndSurface = geo as NDAPI_BoundedSurface;
                                    var vmeArea = new VMEArea();
                                    vmeArea.renderAttrs = renderAttrs;
                                    vmeArea.SetTypeInformation(attributes[1].Value, geoType);
                                    for (var i = 0; i < attributes.Count; i++)
                                        vmeArea.featureData.Add(attributes[i].Key, attributes[i].Value);
                                    if (bPIDInFeature)
                                        vmeArea.SetGeoGUID(attributes[4].Value);
                                    {
                                        if ((uint)GeometryType.POLYLINE
                                            == bndSurface.OuterRing.Type)
                                        {
                                            var outerRing = bndSurface.OuterRing as NDAPI_Polyline;
                                            for (int i = 0; i < outerRing.Vertices.Count; i++)
                                            {
                                                var tmpv = new VMEPoint3d(outerRing.Vertices[i].X,
                                                    outerRing.Vertices[i].Y,
                                                    outerRing.Vertices[i].Z);
                                                vmeArea.outerRing.points.Add(tmpv);
                                            }
                                        }

                                        for (int i = 0; i < bndSurface.InnerRings.Count; i++)
                                        {
                                            if ((uint)GeometryType.POLYLINE
                                            == bndSurface.InnerRings[i].Type)
                                            {
                                                var vmeBrkLine = new VMEBreakline();

                                                var innerRing = bndSurface.InnerRings[i] as NDAPI_Polyline;

                                                for (int j = 0; j < innerRing.Vertices.Count; j++)
                                                {
                                                    var tmpv = new VMEPoint3d(innerRing.Vertices[j].X,
                                                        innerRing.Vertices[j].Y,
                                                        innerRing.Vertices[j].Z);
                                                    vmeBrkLine.points.Add(tmpv);
                                                }
                                                vmeArea.innerRings.Add(vmeBrkLine);
                                            }
                                        }
                                        UpdateMaterialAndGroup(vmeArea);
                                        areas.Add(vmeArea);
                                        break;
                                    }
                                }
                            // Annotations are cast but produce no object.
                            case GeometryType.ANNOTATION:
                                {
                                    var annotation = geo as NDAPI_Annotation;
                                    break;
                                }
                            // Solids are split into their boundaries. An extrusion is replaced by
                            // its Boundary, and each boundary is read as a TIN and becomes a
                            // separate VMESurface carrying the feature's attributes, so one solid
                            // adds several surfaces. This loop does not set inValideZ, so the z
                            // test used for TIN leaves filters nothing here.
                            case GeometryType.SOLID:
                            case GeometryType.EXTRUSIONSOLID:
                                {
                                    NDAPI_BoundedSolid boundedSolid = null;
                                    if (geoType == GeometryType.EXTRUSIONSOLID)
                                        boundedSolid = ((NDAPI_ExtrusionSolid)geo).Boundary;
                                    else
                                        boundedSolid = geo as NDAPI_BoundedSolid;
                                    // A solid that is missing or of another type is skipped.
                                    if (null == boundedSolid)
                                        break;
                                    foreach (var bound in boundedSolid.Boundaries)
                                    {
                                        VMESurface geoSurface = new VMESurface();
                                        geoSurface.renderAttrs = renderAttrs;
                                        geoSurface.index = surfaces.Count;
                                        geoSurface.SetFeatureTypeId(featureInfo);
                                        var tinsurf = bound as NDAPI_TinSurface;
                                        var indexes = tinsurf.Indexes;
                                        var vertexes = tinsurf.Vertexes;
                                        int count = indexes.Count;
                                        geoSurface.SetTypeInformation(attributes[1].Value, geoType);
                                        for (var i = 0; i < attributes.Count; i++)
                                            geoSurface.featureData.Add(attributes[i].Key, attributes[i].Value);
                                        if (bPIDInFeature)
                                            geoSurface.SetGeoGUID(attributes[4].Value);
                                        for (var i = 0; i < count; i += 3)
                                        {
                                            int v1 = (int)indexes[i];
                                            int v2 = (int)indexes[i + 1];
                                            int v3 = (int)indexes[i + 2];

                                            VMETriangle triangle = new VMETriangle(v1, v2, v3);
                                            geoSurface.triangles.Add(triangle);

                                            Point p1 = null;
                                            Point p2 = null;
                                            Point p3 = null;
                                            if (!geoSurface.trianglePoints.ContainsKey(v1))
                                            {
                                                p1 = new Point();
                                                p1.point = new VMEPoint3d(vertexes[v1].X,
                                                    vertexes[v1].Y,
                                                    vertexes[v1].Z);
                                                p1.pointIndex = v1;
                                                geoSurface.trianglePoints.Add(v1, p1);
                                            }
                                            else
                                                p1 = (Point)geoSurface.trianglePoints[v1];

                                            if (!geoSurface.trianglePoints.ContainsKey(v2))
                                            {
                                                p2 = new Point();
                                                p2.point = new VMEPoint3d(vertexes[v2].X,
                                                    vertexes[v2].Y,
                                                    vertexes[v2].Z);
                                                p2.pointIndex = v2;
                                                geoSurface.trianglePoints.Add(v2, p2);
                                            }
                                            else
                                                p2 = (Point)geoSurface.trianglePoints[v2];

                                            if (!geoSurface.trianglePoints.ContainsKey(v3))
                                            {
                                                p3 = new Point();
                                                p3.point = new VMEPoint3d(vertexes[v3].X,
                                                    vertexes[v3].Y,
                                                    vertexes[v3].Z);
                                                p3.pointIndex = v3;
                                                geoSurface.trianglePoints.Add(v3, p3);
                                            }
                                            else
                                                p3 = (Point)geoSurface.trianglePoints[v3];
                                        }
                                        if (!geoSurface.inValideZ)
                                        {
                                            UpdateMaterialAndGroup(geoSurface);
                                            surfaces.Add(geoSurface);
                                        }
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                // Top-level annotations are ignored.
                case GeometryType.ANNOTATION:
                    break;
                // Top-level TIN: the same triangle and vertex sharing as the TIN leaf above, but
                // without the z check. index is assigned just before the surface is appended, so
                // it equals the surface's position in surfaces.
                case GeometryType.TINSURFACE:
                    {
                        var tinSurface = new VMESurface();
                        tinSurface.renderAttrs = renderAttrs;
                        tinSurface.SetFeatureTypeId(featureInfo);
                        var tinsurf = geom as NDAPI_TinSurface;
                        var indexes = tinsurf.Indexes;
                        var vertexes = tinsurf.Vertexes;
                        int count = indexes.Count;
                        tinSurface.SetTypeInformation(attributes[1].Value, geoType);
                        for (var i = 0; i < attributes.Count; i++)
                            tinSurface.featureData.Add(attributes[i].Key, attributes[i].Value);
                        if (bPIDInFeature)
                            tinSurface.SetGeoGUID(attributes[4].Value);
                        for (int i = 0; i < count; i += 3)
                        {
                            int v1 = (int)indexes[i];
                            int v2 = (int)indexes[i + 1];
                            int v3 = (int)indexes[i + 2];
                            VMETriangle triangle = new VMETriangle(v1, v2, v3);
                            tinSurface.triangles.Add(triangle);
                            if (!tinSurface.trianglePoints.ContainsKey(v1))
                            {
                                Point p1 = new Point();
                                p1.point = new VMEPoint3d(vertexes[v1].X,
                                    vertexes[v1].Y,
                                    vertexes[v1].Z);
                                p1.pointIndex = v1;
                                tinSurface.trianglePoints.Add(v1, p1);
                            }

                            if (!tinSurface.trianglePoints.ContainsKey(v2))
                            {
                                Point p2 = new Point();
                                p2.point = new VMEPoint3d(vertexes[v2].X,
                                vertexes[v2].Y,
                                vertexes[v2].Z);
                                p2.pointIndex = v2;
                                tinSurface.trianglePoints.Add(v2, p2);
                            }

                            if (!tinSurface.trianglePoints.ContainsKey(v3))
                            {
                                Point p3 = new Point();
                                p3.point = new VMEPoint3d(vertexes[v3].X,
                                    vertexes[v3].Y,
                                    vertexes[v3].Z);
                                p3.pointIndex = v3;
                                tinSurface.trianglePoints.Add(v3, p3);
                            }
                        }
                        tinSurface.index = surfaces.Count;
                        UpdateMaterialAndGroup(tinSurface);
                        surfaces.Add(tinSurface);

                        break;
                    }
                // Top-level grid surfaces produce nothing; only grids nested in a multigeometry
                // are triangulated.
                case GeometryType.GRIDSURFACE:
                    {
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Task paths from GetAllTask, handed out in order by getNextTaskGroup, with indexTaskGroup
        /// as a cursor separate from iteratorIndex.
        /// </summary>
        public List<string> listTaskName=new List<string>();
        public int indexTaskGroup = 0;

        /// <summary>
        /// Searches the task tree for a task named subName under path, which lists category names
        /// each followed by '/'. With an empty path only TASK children are compared. Otherwise, a
        /// CATEGORY child whose name plus '/' starts the path is entered with that prefix stripped;
        /// for example, 'Roads/Main/' in category 'Roads' continues with 'Main/'. A non-category
        /// child whose name equals subName is returned even while path still has segments left.
        /// Returns null when nothing matches.
        /// </summary>
        private static TaskType FindTask(string path, TaskType taskRoot, string subName)
        {
            TaskType result = null;
            foreach (var task in taskRoot.ChildTaskTypes)
            {
                if (path.Length == 0)
                {
                    if (task.Type == TaskType.TaskType_Type.TASK)
                    {
                        if (subName == task.Name)
                        {
                            return task;
                        }
                    }
                    continue;
                }
                if (task.Type == TaskType.TaskType_Type.CATEGORY)
                {
                    // Only a matching category is searched; a miss inside it moves on to the next
                    // sibling.
                    if (path.StartsWith(task.Name + "/"))
                        result = FindTask(path.Substring(task.Name.Length + 1), task, subName);
                    if (result != null)
                        return result;

                    continue;
                }
                if (subName == task.Name)
                    return task;
            }
            return result;
        }
        #endregion NovapointTaskAccess
        #region VDCCallbackMgd
        /// <summary>
        /// Feature-type groups, one per distinct FeatureTypeName with slashes replaced. Their
        /// selected, materialName, cutMode and groupIndex values are what the getNext methods
        /// report.
        /// </summary>
        public List<MgdPluginGroup> groups = new List<MgdPluginGroup>();
        /// <summary>
        /// Name-to-group cache used by UpdateMaterialAndGroup and getNextMeshOrSurface; it is
        /// rebuilt from groups only when the counts differ.
        /// </summary>
        private Dictionary<string, MgdPluginGroup> lookupGroup = new Dictionary<string, MgdPluginGroup>();
        /// <summary>
        /// Materials collected during a read. getMaterialIndex returns positions in this list, and
        /// getNextMaterial removes entries the modeler already knows.
        /// </summary>
        public List<DCMMaterial> materials = new List<DCMMaterial>();
        private Dictionary<string, DCMMaterial> lookupMaterial = new Dictionary<string, DCMMaterial>();
        public List<VMEPointFeature> pointfeatures = new List<VMEPointFeature>();
        /// <summary>
        /// Filled only by the attribute-only read; geometry reads leave it empty.
        /// </summary>
        public List<VMEGeometry> listGeoms = new List<VMEGeometry>();

        public List<VMESurface> surfaces = new List<VMESurface>();
        public List<VMEArea> areas = new List<VMEArea>();
        public List<VMEBreakline> breaklines = new List<VMEBreakline>();
        /// <summary>
        /// Design curves, each also present in breaklines.
        /// </summary>
        public List<VMEBreakline> designCurves = new List<VMEBreakline>();
        /// <summary>
        /// Surfaces moved out of surfaces by the material map filter in setConfiguration.
        /// </summary>
        public List<VMESurface> meshes3d = new List<VMESurface>();
        /// <summary>
        /// Pass counter for getNextMeshOrSurface, running from 0 to 2 and reset to 0 when that
        /// enumeration ends.
        /// </summary>
        public int phase = 0;
        /// <summary>
        /// Shared cursor of every getNext method except getNextTaskGroup. Each method resets it to
        /// 0 when it runs out, and getNextInfo, getNextGroup and getNextMaterial treat 0 as the
        /// start of a new enumeration.
        /// </summary>
        public int iteratorIndex = 0;
        /// <summary>
        /// These map a position in the matching list to the sequence number getNextInfo reported
        /// for that object, so the geometry iterators can return the same InfoIndex.
        /// </summary>
        private Dictionary<int, int> meshInfos = new Dictionary<int, int>();
        private Dictionary<int, int> surfaceInfos = new Dictionary<int, int>();
        private Dictionary<int, int> breaklineInfos = new Dictionary<int, int>();
        private Dictionary<int, int> areaInfos = new Dictionary<int, int>();
        private Dictionary<int, int> pointInfos = new Dictionary<int, int>();
        /// <summary>
        /// Running sequence number across all objects in getNextInfo, reset when that enumeration
        /// ends.
        /// </summary>
        private int infoIndex = 0;

        /// <summary>
        /// Returns the next surface, or the next mesh when bMesh is set, of a selected group, in
        /// three passes over the list. Pass 0 yields objects whose group cut mode is
        /// INSERT_FOR_CUTTING, with NO_CUT counted as such. Pass 1 yields CUT groups as
        /// CUT_DONT_INSERT and WELD groups as WELD_DONT_INSERT. Pass 2 yields every other group
        /// with mode NO_CUT, so a CUT surface comes back twice: first as a cutter, then for
        /// insertion. Null marks the end.
        /// </summary>
        public VMESurface getNextMeshOrSurface(bool bMesh, ref int InfoIndex, ref int GroupIndex,
            ref string materialName, ref CUT_MODE CutMode)
        {
            string title = bMesh ? "Mesh" : "Surface";
            List<VMESurface> list;
            Dictionary<int, int> infoList;
            if (bMesh)
            {
                list = meshes3d;
                infoList = meshInfos;
            }
            else
            {
                list = surfaces;
                infoList = surfaceInfos;
            }

            try
            {
                for (; ; iteratorIndex++)
                {
                    #region Version 22 implement group keywords 
                    MgdPluginGroup group = null;
                    // Reaching the end of the list moves to the next pass. -1 is stored because
                    // the for loop's increment runs on continue, restarting at 0. After pass 2
                    // both counters reset and null ends the enumeration.
                    if (iteratorIndex >= list.Count)
                    {
                        phase++;
                        if (phase > 2)
                        {
                            iteratorIndex = 0;
                            phase = 0;
                            System.Diagnostics.Debug.WriteLine("No more " + title + "s");
                            return null;
                        }
                        else
                            iteratorIndex = -1;
                        continue;
                    }
                    #endregion
                    var surface = list[iteratorIndex];

                    {
                        string featureName = surface.FeatureTypeName;
                        #region Version 22 implement group keywords 
                        // Objects whose name is not in lookupGroup, or whose group is not
                        // selected, are skipped in every pass. The lookup is used as last built,
                        // without a count check.
                        if (!lookupGroup.TryGetValue(featureName, out group))
                            continue;
                        if (!group.selected)
                            continue;
                        GroupIndex = group.groupIndex;
                        materialName = group.materialName;
                        CutMode = group.cutMode;
                        // Groups without cutting are promoted to INSERT_FOR_CUTTING, so they are
                        // returned in pass 0 and skipped in passes 1 and 2.
                        if (CutMode == CUT_MODE.NO_CUT)
                            CutMode = CUT_MODE.INSERT_FOR_CUTTING;
                        if (phase == 0)
                        {
                            if (CutMode != CUT_MODE.INSERT_FOR_CUTTING)
                                continue;
                        }
                        // In pass 1 only cutters and welders pass; for example, a CUT group is
                        // returned as CUT_DONT_INSERT. Other modes go on to the next object.
                        if (phase == 1)
                        {
                            switch (CutMode)
                            {
                                case CUT_MODE.CUT:
                                    CutMode = CUT_MODE.CUT_DONT_INSERT;
                                    break;
                                case CUT_MODE.WELD:
                                    CutMode = CUT_MODE.WELD_DONT_INSERT;
                                    break;
                                default:
                                    continue;
                            }
                        }
                        // Pass 2 skips what pass 0 already returned and reports the rest for
                        // normal insertion with NO_CUT.
                        if (phase == 2)
                        {
                            if (CutMode == CUT_MODE.INSERT_FOR_CUTTING)
                                continue;
                            CutMode = CUT_MODE.NO_CUT;
                        }
                        // Meshes always report NOT_USED, after the pass filtering has been applied
                        // using their group's mode.
                        if (bMesh)
                            CutMode = CUT_MODE.NOT_USED;
                        #endregion
                        // InfoIndex is set only when getNextInfo has recorded this surface;
                        // otherwise the caller's value is left unchanged.
                        if (infoList.ContainsKey(surface.index))
                            InfoIndex = infoList[surface.index];

                        System.Diagnostics.Debug.WriteLine(title + " '" + group.name + "': cutMode: " + CutMode.ToString());
                        // Advance past the returned object so the next call resumes after it.
                        iteratorIndex++;
                        return surface;
                    }
                }
            }
            catch (Exception e)
            {
                // On an exception, the cursor and pass stay where they were and null is returned
                // after the message box.
                MessageBox.Show(e.Message + e.StackTrace);
                return null;
            }
        }
        /// <summary>
        /// Builds the info text for a surface: a localized 'Surface: &lt;type&gt;' header followed
        /// by one 'key: value' line per featureData entry.
        /// </summary>
        public string getSurfaceInfo(VMESurface surface)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ModelerServices._("Surface") + ": " + surface.FeatureTypeName);
            var dic = surface.featureData;
            for (int i = 0; i < dic.Count; i++)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);
                sb.Append(dic.Keys[i] + ": " + dic[i]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// A plain breakline gets a localized header. A breakline with a section is reported as a
        /// pipe, and circular ones add the radius formatted to two decimals, e.g. 0.5 as '0.50'.
        /// The attribute lines follow as for surfaces.
        /// </summary>
        public string getBreakLineInfo(VMEBreakline brkline)
        {
            StringBuilder sb = new StringBuilder();
            if (brkline.section == null)
                sb.Append(ModelerServices._("Breakline") + ": " + brkline.FeatureTypeName);
            else
            {
                if (brkline.section.isCircle())
                {
                    sb.Append("Circle Pipe: " + brkline.FeatureTypeName);
                    sb.Append(Environment.NewLine);
                    sb.Append("Radius: " + brkline.section.radius.ToString("0.00"));
                }
                else
                {
                    sb.Append("Shape Pipe: " + brkline.FeatureTypeName);
                }

            }
            var dic = brkline.featureData;
            for (int i = 0; i < dic.Count; i++)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);
                sb.Append(dic.Keys[i] + ": " + dic[i]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Areas reuse the localized 'Surface' header.
        /// </summary>
        public string getAreaInfo(VMEArea area)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ModelerServices._("Surface") + ": " + area.FeatureTypeName);
            var dic = area.featureData;
            for (int i = 0; i < dic.Count; i++)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);
                sb.Append(dic.Keys[i] + ": " + dic[i]);
            }
            return sb.ToString();
        }
        /// <summary>
        /// The point header ends with its own newline and each attribute line is preceded by
        /// another, so a blank line separates the header from the attributes.
        /// </summary>
        public string getPointInfo(VMEPointFeature point)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(ModelerServices._("Point") + ": " + point.FeatureTypeName + Environment.NewLine);
            var dic = point.featureData;
            for (int i = 0; i < dic.Count; i++)
            {
                if (sb.Length > 0)
                    sb.Append(Environment.NewLine);
                sb.Append(dic.Keys[i] + ": " + dic[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Enumerates all loaded objects as one sequence (surfaces, meshes3d, breaklines, areas,
        /// then point features) and returns each object's info text, group name, GUID and group
        /// type. iteratorIndex is an offset into that concatenation, reduced list by list; with 2
        /// surfaces, 1 mesh and 3 breaklines, iteratorIndex 4 picks breaklines[1]. Each call
        /// records the running infoIndex against the object's list position for the geometry
        /// iterators. At the end it resets both counters and returns false.
        /// </summary>
        public bool getNextInfo(ref string info, ref string groupName, ref string sGUID, ref GROUP_TYPE groupType)
        {
            // A fresh enumeration clears all recorded mappings.
            if (iteratorIndex == 0)
            {
                meshInfos.Clear();
                surfaceInfos.Clear();
                breaklineInfos.Clear();
                areaInfos.Clear();
                pointInfos.Clear();
            }
            int index = iteratorIndex;
            if (index < surfaces.Count)
            {
                var surface = surfaces[index];
                info = getSurfaceInfo(surface);
                groupName = surface.FeatureTypeName;
                sGUID = surface.GeoGUID;
                groupType = GROUP_TYPE.SURFACE;
                surfaceInfos[index] = infoIndex;
                // Surfaces, meshes and areas get index set to their list position, which
                // getNextMeshOrSurface and getNextArea use as the key; breaklines and points are
                // keyed by position alone.
                surface.index = index;
                iteratorIndex++;
                infoIndex++;
                return true;
            }
            // Subtract each list's length to turn the global offset into a position in the next
            // list.
            index -= surfaces.Count;
            if (index < meshes3d.Count)
            {
                var mesh = meshes3d[index];
                info = getSurfaceInfo(mesh);
                groupName = mesh.FeatureTypeName;
                sGUID = mesh.GeoGUID;
                // Meshes are reported with the SURFACE group type as well.
                groupType = GROUP_TYPE.SURFACE;
                meshInfos[index] = infoIndex;
                mesh.index = index;
                iteratorIndex++;
                infoIndex++;
                return true;
            }
            index -= meshes3d.Count;
            if (index < breaklines.Count)
            {
                var breakline = breaklines[index];
                info = getBreakLineInfo(breakline);
                groupName = breakline.FeatureTypeName;
                sGUID = breakline.GeoGUID;
                groupType = GROUP_TYPE.BREAKLINE;
                breaklineInfos[index] = infoIndex;
                iteratorIndex++;
                infoIndex++;
                return true;
            }
            index -= breaklines.Count;
            if (index < areas.Count)
            {
                var area = areas[index];
                info = getAreaInfo(area);
                groupName = area.FeatureTypeName;
                sGUID = area.GeoGUID;
                groupType = GROUP_TYPE.AREAS;
                areaInfos[index] = infoIndex;
                area.index = index;
                iteratorIndex++;
                infoIndex++;
                return true;
            }
            else
            {
                index -= areas.Count;
                if (index < pointfeatures.Count)
                {
                    var pt = pointfeatures[index];
                    info = getPointInfo(pt);
                    groupName = pt.FeatureTypeName;
                    sGUID = pt.GeoGUID;
                    groupType = GROUP_TYPE.POINT;
                    pointInfos[index] = infoIndex;
                    iteratorIndex++;
                    infoIndex++;
                    return true;
                }
            }
            // Reaching the end resets both counters, so a later call starts a new enumeration and
            // clears the mappings.
            iteratorIndex = 0;
            infoIndex = 0;
            return false;
        }

        /// <summary>
        /// Returns the next area whose group is selected, with its group index, material and cut
        /// mode exactly as stored on the group. Areas with an unselected or missing group are
        /// skipped. At the end the cursor resets and null is returned.
        /// </summary>
        public VMEArea getNextArea(ref int InfoIndex, ref int GroupIndex,
            ref string materialName, ref CUT_MODE CutMode)
        {

            VMEArea area = null;
            MgdPluginGroup group = null;
            while (area == null)
            {
                if (iteratorIndex >= areas.Count)
                {
                    iteratorIndex = 0;
                    return null;
                }
                area = areas[iteratorIndex];
                string  groupName = area.FeatureTypeName;
                // Linear search of groups by exact FeatureTypeName, accepting only selected
                // groups.
                group = groups.Find(g => g.selected && g.name.Equals(groupName));
                if (group == null || !group.selected)
                {
                    area = null;
                    iteratorIndex++;
                    continue;
                }
                // InfoIndex comes from the mapping getNextInfo recorded under area.index; without
                // one, the caller's value stays.
                if (areaInfos.ContainsKey(area.index))
                    InfoIndex = areaInfos[area.index];

                iteratorIndex++;
                continue;
            }
            if (group == null)
                return null;
            GroupIndex = group.groupIndex;
            materialName = group.materialName;
            CutMode = group.cutMode;
            return area;
        }

        /// <summary>
        /// Returns the next breakline of a selected group with its group index and material;
        /// breaklines report no cut mode. InfoIndex is looked up by list position, matching how
        /// getNextInfo keyed breaklines.
        /// </summary>
        public VMEBreakline getNextBreakline(ref int InfoIndex, ref int GroupIndex,
            ref string materialName)
        {
            VMEBreakline breakline = null;
            MgdPluginGroup group = null;
            while (breakline == null)
            {
                if (iteratorIndex >= breaklines.Count)
                {
                    iteratorIndex = 0;
                    return null;
                }
                breakline = breaklines[iteratorIndex];
                var groupName = breakline.FeatureTypeName;
                group = groups.Find(g => g.selected && g.name.Equals(groupName));
                if (group == null || !group.selected)
                {
                    breakline = null;
                    iteratorIndex++;
                    continue;
                }
                if (breaklineInfos.ContainsKey(iteratorIndex))
                    InfoIndex = breaklineInfos[iteratorIndex];

                iteratorIndex++;
                // A full garbage collection is forced whenever the cursor reaches a multiple of
                // 100 after a returned breakline, e.g. after positions 99, 199 and so on.
                if (iteratorIndex % 100 == 0)
                    GC.Collect();
            }
            if (group == null)
            {
                iteratorIndex = 0;
                return null;
            }
            GroupIndex = group.groupIndex;
            materialName = group.materialName;
            return breakline;
        }

        /// <summary>
        /// Returns the next point feature of a selected group with its group index and material.
        /// Unlike the other iterators, it reads InfoIndex and advances the cursor before checking
        /// the group.
        /// </summary>
        public VMEPointFeature getNextPointFeature(ref int InfoIndex, ref int GroupIndex, ref string materialName)
        {
            VMEPointFeature point = null;
            MgdPluginGroup group = null;
            while (point == null)
            {
                if (iteratorIndex >= pointfeatures.Count)
                {
                    iteratorIndex = 0;
                    return null;
                }
                point = pointfeatures[iteratorIndex];
                var groupName = point.FeatureTypeName;
                group = groups.Find(g => g.selected && g.name.Equals(groupName));
                if (pointInfos.ContainsKey(iteratorIndex))
                    InfoIndex = pointInfos[iteratorIndex];
                iteratorIndex++;
                if (group == null || !group.selected)
                {
                    point = null;
                    continue;
                }
            }
            if (group == null)
            {
                iteratorIndex = 0;
                return null;
            }


            GroupIndex = group.groupIndex;
            materialName = group.materialName;
            return point;
        }

        private List<string> vmMaterialList = new List<string>();

        /// <summary>
        /// Encodes a material name as an index. A modeler material at position i returns -(i + 1),
        /// so the third one gives -3; otherwise a plugin material returns its zero-based position
        /// in materials. An unknown name breaks into an attached debugger and returns -1.
        /// </summary>
        public int getMaterialIndex(string materialName)
        {
            // The modeler list is fetched on first use and cached; it is fetched again only while
            // the cached list is empty.
            if (vmMaterialList.Count == 0)
                vmMaterialList = ModelerServices.getMaterialList.Invoke();
            int result = -1;
            var index = vmMaterialList.FindIndex(m => m == materialName);
            if (index != -1)
            {
                result = -(index + 1);
                return result;
            }
            var ind = materials.FindIndex(m => m.name == materialName);
            if (ind != -1)
                return ind;
            if (Debugger.IsAttached)
                Debugger.Break();
            return -1;
        }

        /// <summary>
        /// Returns selected groups in list order. On the first call of an enumeration it renumbers
        /// the groups: selected ones get 1, 2, 3 and so on consecutively, and unselected ones get
        /// 0, so selected/unselected/selected gives 1, 0, 2. Returns null and resets the cursor
        /// after the last selected group.
        /// </summary>
        public MgdPluginGroup getNextGroup()
        {
            if (iteratorIndex == 0)
            {
                int groupIndex = 1;
                for (int i = 0; i < groups.Count; i++)
                {
                    if (groups[i].selected)
                    {
                        groups[i].groupIndex = groupIndex;
                        groupIndex++;
                    }
                    else
                    {
                        groups[i].groupIndex = 0;
                    }
                }
            }
            for (; iteratorIndex < groups.Count; iteratorIndex++)
            {
                if (groups[iteratorIndex].selected)
                {
                    // Step past the found group before returning it, hence the -1 in the index.
                    iteratorIndex++;
                    return groups[iteratorIndex - 1];
                }
            }
            iteratorIndex = 0;
            return null;
        }

        /// <summary>
        /// Returns the next task path from listTaskName. At the end it keeps returning null until
        /// NovapointRead rewinds indexTaskGroup.
        /// </summary>
        public string getNextTaskGroup()
        {
            if (listTaskName == null)
                return null;
            if (indexTaskGroup >= listTaskName.Count)
                return null;
            indexTaskGroup++;
            return listTaskName[indexTaskGroup-1];
        }

        /// <summary>
        /// Returns plugin materials one by one as Controller materials. On the first call it
        /// removes from materials every entry whose name the modeler already lists, so only new
        /// materials are sent, and the positions getMaterialIndex returns change accordingly.
        /// </summary>
        public Controller.MgdPluginMaterial getNextMaterial()
        {
            if (iteratorIndex == 0)
            {
                var matList = ModelerServices.getMaterialList.Invoke();
                // Walk backwards so RemoveAt leaves the entries still to be checked in place.
                for (int i = materials.Count - 1; i >= 0; i--)
                {
                    var ind = matList.FindIndex(m => m == materials[i].name);
                    if (ind != -1)
                        materials.RemoveAt(i);
                }
            }
            if (iteratorIndex >= materials.Count)
            {
                iteratorIndex = 0;
                return null;
            }
            Controller.MgdPluginMaterial mat = new Controller.MgdPluginMaterial();
            mat.ambient = new Controller.VMColor(materials[iteratorIndex].color);
            mat.diffuse = new Controller.VMColor(materials[iteratorIndex].color);

            // Ambient and diffuse both take the material color; emission is fixed to opaque black.
            mat.emission = new Controller.VMColor { a = 1, r = 0, g = 0, b = 0 };
            mat.texture = materials[iteratorIndex].texture;
            mat.name = materials[iteratorIndex].name;
            // Transparency is the complement of the color's alpha: A=255 gives 0, A=0 gives 1, and
            // A=128 gives about 0.498.
            mat.transparency = 1.0f - 1.0f * materials[iteratorIndex].color.A / 255.0f;
            // A texture path that does not exist on disk is dropped rather than passed on.
            if (!File.Exists(mat.texture))
                mat.texture = string.Empty;
            iteratorIndex++;
            return mat;
        }
        #endregion VDCCallbackMgd

    }


}
