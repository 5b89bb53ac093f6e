/*
 * Lists the tasks of the open Novapoint DCM model in a dialog, lets the user pick one (or
 * preselects the one named in modelName) and reads it on a background thread. Load asks DCM_NDAPI
 * for the binder and task tree and flattens the tree into combo box entries named by folder path.
 * Read builds mainGroup from the binder, model and task names, then starts the worker, whose
 * DoWork calls PresenterDesign3D.NovapointRead and passes this form as the IProcessCallback for
 * progress, status text and abort checks. Completion sets DialogResult and closes the form, and
 * closing a busy form requests cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using NovapointPlugin;
using Vianova.Novapoint.Service;
using Vianova.Novapoint.Service.Geometry;
using System.Windows.Forms;
using DCM_NDAPI = Vianova.Novapoint.NDAPI.DCM_NDAPI;

namespace PluginReader
{
    /// <summary>
    /// Pairs a display path with its task object for the combo box; ToString returns Name so the
    /// list shows, and FindStringExact matches, the path text.
    /// </summary>
    class NameValuePair
    {
        public string Name;
        public object Value;

        public NameValuePair(string name, object obj)
        {
            Name = name;
            Value = obj;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ReadDCMProgressBarForm : Form, IProcessCallback
    {
        /// <summary>
        /// Held as uint so it compares directly with Geometry.Type.
        /// </summary>
        private const uint MultiGeometryType = (uint)GeometryType.MULTIGEOMETRY;

        private BackgroundWorker m_oWorker;
        private Vianova.Novapoint.Service.TaskType   selectedTask = null;
        private string mPath = string.Empty;
        /// <summary>
        /// Set on Load to the root task's name and used as the middle segment of mainGroup.
        /// </summary>
        public string DCMModelName = string.Empty;
        /// <summary>
        /// When false, DoWork asks NovapointRead to run silently.
        /// </summary>
        public bool   bAllowUIToBeShown = true;
        public List<KeyValuePair<string, List<int>>> featureIds = new List<KeyValuePair<string,List<int>>>();
        public Dictionary<string,string> dicFeature_FTypename = new Dictionary<string,string>();
        /// <summary>
        /// Empty means mainGroup gets no binder prefix.
        /// </summary>
        public string BinderName = string.Empty;
        public string mainGroup = string.Empty;
        /// <summary>
        /// On Load, a non-empty value must exactly match a combo entry or the dialog cancels; Read
        /// overwrites it with the chosen entry's path.
        /// </summary>
        public string modelName = string.Empty;
        /// <summary>
        /// A caller may supply the presenter; otherwise DoWork creates one.
        /// </summary>
        public PresenterDesign3D model2Load = null;
        /// <summary>
        /// Root task name, used as modelName when Read finds no selected entry.
        /// </summary>
        private string MainTask = string.Empty;

        /// <summary>
        /// The worker supports progress and cancellation; its ProgressChanged and
        /// RunWorkerCompleted handlers run on the UI thread.
        /// </summary>
        public ReadDCMProgressBarForm()
        {
            InitializeComponent();

            m_oWorker = new BackgroundWorker();
            m_oWorker.DoWork += new DoWorkEventHandler(m_oWorker_DoWork);
            m_oWorker.ProgressChanged+=new ProgressChangedEventHandler(m_oWorker_ProgressChanged);
            m_oWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_oWorker_RunWorkerCompleted);
            m_oWorker.WorkerReportsProgress = true;
            m_oWorker.WorkerSupportsCancellation = true;

        }

        /// <summary>
        /// A false return from NovapointRead (via e.Cancel) or an exception in DoWork ends in
        /// Cancel; the message box appears only when a presenter exists and a message is set, and
        /// the message is cleared afterwards so it is not shown again.
        /// </summary>
        void m_oWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if(e.Cancelled || e.Error != null)
            {
                DialogResult = DialogResult.Cancel;
                if (e.Error != null)
                    PresenterDesign3D.LastErrorMessage = e.Error.Message;
                if (model2Load != null && !string.IsNullOrEmpty(PresenterDesign3D.LastErrorMessage))
                {
                    MessageBox.Show("Error: " + PresenterDesign3D.LastErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    PresenterDesign3D.LastErrorMessage = "";
                }
                Close();
            }
            else
            {
                // save to class member
                model2Load.mainGroupName = mainGroup;

                // Success path: model2Load is non-null here because DoWork creates it when
                // missing.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Receives the percentage passed to m_oWorker.ReportProgress.
        /// </summary>
        void m_oWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Calls from the worker thread re-enter through Invoke, which blocks until the UI thread
        /// has set the label.
        /// </summary>
        void SetDesc(string txt)
        {
            if (this.desc_text.InvokeRequired)
            {
                TextCallBack d = new TextCallBack(SetDesc);
                this.Invoke(d, new object[] { txt });
            }
            else
            {
                this.desc_text.Text = txt;
            }
        }

        public delegate void TextCallBack(string txt);
        /// <summary>
        /// Runs on the worker thread; modelName is copied to the presenter before the read.
        /// </summary>
        void m_oWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var silent = !bAllowUIToBeShown;

            if (model2Load == null) model2Load = new PresenterDesign3D();

            model2Load.modelName = modelName;
            if (!model2Load.NovapointRead(modelName, silent, this))
            {
                e.Cancel = true;
            }

        }


        /// <summary>
        /// Depth-first search for a task named subName. With an empty path only Model-type children
        /// match and folders are not entered; with a non-empty path folders are searched
        /// recursively with "name/" appended to the path, and any other child matches by name while
        /// recording the current path in mPath. Returns null when nothing matches.
        /// </summary>
        Vianova.Novapoint.Service.TaskType FindTask(string path, Vianova.Novapoint.Service.TaskType taskRoot, string subName)
        {
            Vianova.Novapoint.Service.TaskType task = null;
            foreach (Vianova.Novapoint.Service.TaskType tt in taskRoot.ChildTaskTypes)
            {
                if (path.Length == 0)
                {
                    if (Vianova.Novapoint.Service.TaskType.TaskType_Type.Model == tt.Type)
                    {
                        if (subName == tt.Name) return tt;
                    }
                }
                else
                {
                    if (Vianova.Novapoint.Service.TaskType.TaskType_Type.Folder == tt.Type)
                    {
                        task = FindTask(path + tt.Name + "/", tt, subName);
                        if (null != task) return task;
                    }
                    else
                    {
                        mPath = path;
                        if (subName == tt.Name) return tt;
                    }
                }
            }
            return task;
        }

        /// <summary>
        /// Flattens nested multi-geometries into single geometries in depth-first order, skipping
        /// nulls; for example Multi{A, Multi{B, C}} yields A, B, C.
        /// </summary>
        void ExtractGeoms(Geometry geoRoot, ref List<Geometry> listSingleGeo)
        {
            if (null == geoRoot) return;
            if (MultiGeometryType != geoRoot.Type)
            {
                listSingleGeo.Add(geoRoot);
            }
            else
            {
                var geoMulti = geoRoot as NDAPI_MultiGeometry;
                foreach (Geometry g in geoMulti.Geometries)
                {
                    if (null == g) continue;

                    if (MultiGeometryType == g.Type)
                        ExtractGeoms(g, ref listSingleGeo);
                    else
                    {
                        listSingleGeo.Add(g);
                    }
                }
            }
        }

        /// <summary>
        /// Each folder adds its name and "/" to the prefix; every non-folder task becomes an entry
        /// such as "Road/Alignment" for task Alignment inside folder Road. Entries are appended, so
        /// a second call would add duplicates.
        /// </summary>
        protected void InitTaskList(string path, Vianova.Novapoint.Service.TaskType taskRoot)
        {
            foreach (Vianova.Novapoint.Service.TaskType tt in taskRoot.ChildTaskTypes)
            {
                if (Vianova.Novapoint.Service.TaskType.TaskType_Type.Folder == tt.Type)
                    InitTaskList(path + tt.Name + "/", tt);
                else
                {
                    mPath = path;
                    string taskName = (path + tt.Name).Trim();
                    m_cbTaskList.Items.Add(new NameValuePair(taskName, tt));
                }
            }
        }

        /// <summary>
        /// Localises the captions through ModelerServices._ and centres the form on the primary
        /// screen's working area before querying Novapoint.
        /// </summary>
        private void ProgressBarForm_Load(object sender, EventArgs e)
        {
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 100;
            progressBar1.Step = 1;
            this.Text = ModelerServices._("Novapoint DCM") + "-" + ModelerServices._("Reading");
            labelTask.Text = ModelerServices._("Task");
            desc_text.Text = ModelerServices._("Reading") + "...";
            btnRead.Text = ModelerServices._("Read");

            // center it
            this.Location = new System.Drawing.Point( (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2, (System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2);

            try
            {
                Vianova.Novapoint.Service.TaskType rootTask;
                string modName;
                string binderName;
                // The result of GetNpBinder is replaced by that of GetTasks; only binderName from
                // this call is used.
                int nRes = DCM_NDAPI.Instance.GetNpBinder(out modName, out binderName);
                nRes = DCM_NDAPI.Instance.GetTasks(DCM_NDAPI.TaskCategories.Admin | DCM_NDAPI.TaskCategories.File | DCM_NDAPI.TaskCategories.Geometry, out rootTask, false);
               // Only 1 means success; -1 and every other code set LastErrorMessage.
               switch (nRes)
                {
                    case 1:
                        {
                            break;
                        }
                    case -1:
                        {
                            PresenterDesign3D.LastErrorMessage = "Novapoint DCM Application is not running or model is not opened";
                            break;
                        }
                    case 0:
                    default:
                        {
                            PresenterDesign3D.LastErrorMessage = "Could not get task list from Novapoint: Unknown error: " + nRes.ToString();
                            break;
                        }
                }

                // No worker has started, so the dialog closes here with Cancel instead of through
                // the completion handler.
                if (1 != nRes)
                {
                    Close();
                    DialogResult = DialogResult.Cancel;
                    return;
                }

                BinderName = binderName;
                DCMModelName = rootTask.Name;

                // if model name was specified as parameter, select it and read it directly
                if (modelName.Length > 0)
                {
                    var items = modelName.Split('/');
                    MainTask = rootTask.Name;
                    InitTaskList(string.Empty, rootTask);
                    // FindStringExact is not case-sensitive and returns -1 when no entry matches,
                    // which cancels the dialog.
                    var nFind = m_cbTaskList.FindStringExact(modelName);

                    if (nFind >= 0 && m_cbTaskList.Items.Count>0)
                    {
                        m_cbTaskList.SelectedIndex = nFind;
                        // Disabled so the preselected task cannot be changed before the read.
                        m_cbTaskList.Enabled = false;
                    }
                    else
                    {
                        Close();
                        DialogResult = DialogResult.Cancel;
                        return;
                    }

                    // Starts the read at once, without waiting for a click.
                    btnRead_Click(null, null);

                }
                else
                {
                    MainTask = rootTask.Name;
                    InitTaskList(string.Empty, rootTask);
                    // Selecting the first entry raises SelectedIndexChanged, which enables Read.
                    if (m_cbTaskList.Items.Count > 0) m_cbTaskList.SelectedIndex = 0;
                }

            }
            catch (Exception ex)
            {
                // The error is shown but the dialog stays open.
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        #region IProcessCallback members

        /// <summary>
        /// Sets a new range and resets the bar to its start; on the worker thread the change is
        /// made through Invoke.
        /// </summary>
        public void SetProgress(int fromVal, int toVal)
        {
            if (this.progressBar1.InvokeRequired)
            {
                this.progressBar1.Invoke(new Action(() =>
                {
                    this.progressBar1.Minimum = fromVal;
                    this.progressBar1.Maximum = toVal;
                    this.progressBar1.Step = 1;
                    this.progressBar1.Value = fromVal;
                }));
            }
            else
            {
                this.progressBar1.Minimum = fromVal;
                this.progressBar1.Maximum = toVal;
                this.progressBar1.Step = 1;
                this.progressBar1.Value = fromVal;
            }
        }

        /// <summary>
        /// Values at or above Maximum are ignored; the label shows a one-based count, so curVal 4
        /// with Maximum 10 reads "5 of 10".
        /// </summary>
        public void SetProgressVal(int curVal)
        {
            if (this.progressBar1.InvokeRequired)
            {
                this.progressBar1.Invoke(new Action(() => SetProgressVal(curVal)));
                return;
            }
            if (curVal < this.progressBar1.Maximum)
            {
                this.desc_text.Text = String.Format("{0} of {1}", curVal + 1, progressBar1.Maximum);
                this.desc_text.Invalidate();

                progressBar1.Value = curVal;
                progressBar1.Update();
                this.desc_text.Refresh();
                this.Refresh(); 
            }
        }

        #endregion

        /// <summary>
        /// Read is disabled first so a second click cannot start the worker again; RunWorkerAsync
        /// throws if the worker is already busy.
        /// </summary>
        private void btnRead_Click(object sender, EventArgs e)
        {
            btnRead.Enabled = false;
            if (m_cbTaskList.Items.Count == 0) return;

            var nv = m_cbTaskList.SelectedItem as NameValuePair;
            if (null != nv)
            {
                selectedTask = nv.Value as Vianova.Novapoint.Service.TaskType;
                modelName = nv.Name;
                // For binder "B", model "M" and entry "Road/Alignment" this gives
                // "B/M/Road/Alignment".
                if(this.BinderName.Length>0)
                    this.mainGroup = this.BinderName + "/" + this.DCMModelName + "/" + modelName;
                else
                    this.mainGroup = this.DCMModelName + "/" + modelName;
            }
            else
            {
                // No entry selected: the form closes without starting a read.
                selectedTask = null;
                modelName = this.MainTask;
                Close();
                return;
            }

            try
            {
                m_oWorker.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Any new selection allows another read.
        /// </summary>
        private void m_cbTaskList_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnRead.Enabled = true;
        }

        /// <summary>
        /// Requests cancellation, which the reader sees through IsAborting.
        /// </summary>
        private void ReadDCMProgressBarForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (m_oWorker.IsBusy)
            {
                m_oWorker.CancelAsync();
            }
        }

        #region IProcessCallback members

        /// <summary>
        /// Percent uses integer division: val 3 of nTotal 8 gives 37; nTotal 0 gives 100, and
        /// results are capped at 100. The bar is set directly and again through the worker's
        /// ProgressChanged event.
        /// </summary>
        public void ReportProgress(int val, int nTotal)
        {
            int percents = 100;
            if(nTotal!=0) percents = val * 100 / nTotal;
            if (percents > 100) percents = 100;

            if (progressBar1.InvokeRequired) this.progressBar1.Invoke(new Action(() => { this.progressBar1.Value = percents; }));
            else this.progressBar1.Value = percents;
            m_oWorker.ReportProgress(percents);
        }

        public void SetText(string text)
        {
            SetDesc(text);
        }

        /// <summary>
        /// Becomes true once CancelAsync has been called.
        /// </summary>
        bool IProcessCallback.IsAborting
        {
            get { return m_oWorker.CancellationPending; }
        }

        #endregion

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label desc_text;
        private System.Windows.Forms.ComboBox m_cbTaskList;
        private System.Windows.Forms.Label labelTask;
        private System.Windows.Forms.Button btnRead;

        /// <summary>
        /// Releases designer components before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the captions set here are replaced by translated text on Load.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ReadDCMProgressBarForm));
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.desc_text = new System.Windows.Forms.Label();
            this.m_cbTaskList = new System.Windows.Forms.ComboBox();
            this.labelTask = new System.Windows.Forms.Label();
            this.btnRead = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(113, 41);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(378, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // desc_text
            // 
            this.desc_text.AutoSize = true;
            this.desc_text.Location = new System.Drawing.Point(13, 44);
            this.desc_text.Name = "desc_text";
            this.desc_text.Size = new System.Drawing.Size(56, 13);
            this.desc_text.TabIndex = 1;
            this.desc_text.Text = "Reading...";
            // 
            // m_cbTaskList
            // 
            this.m_cbTaskList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.m_cbTaskList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.m_cbTaskList.FormattingEnabled = true;
            this.m_cbTaskList.Location = new System.Drawing.Point(111, 7);
            this.m_cbTaskList.Name = "m_cbTaskList";
            this.m_cbTaskList.Size = new System.Drawing.Size(312, 21);
            this.m_cbTaskList.TabIndex = 2;
            this.m_cbTaskList.SelectedIndexChanged += new System.EventHandler(this.m_cbTaskList_SelectedIndexChanged);
            // 
            // labelTask
            // 
            this.labelTask.AutoSize = true;
            this.labelTask.Location = new System.Drawing.Point(13, 15);
            this.labelTask.Name = "labelTask";
            this.labelTask.Size = new System.Drawing.Size(31, 13);
            this.labelTask.TabIndex = 1;
            this.labelTask.Text = "Task";
            // 
            // btnRead
            // 
            this.btnRead.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRead.Location = new System.Drawing.Point(429, 7);
            this.btnRead.Name = "btnRead";
            this.btnRead.Size = new System.Drawing.Size(63, 23);
            this.btnRead.TabIndex = 3;
            this.btnRead.Text = "Read";
            this.btnRead.UseVisualStyleBackColor = true;
            this.btnRead.Click += new System.EventHandler(this.btnRead_Click);
            // 
            // ReadDCMProgressBarForm
            // 
            this.AcceptButton = this.btnRead;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(501, 69);
            this.Controls.Add(this.btnRead);
            this.Controls.Add(this.m_cbTaskList);
            this.Controls.Add(this.labelTask);
            this.Controls.Add(this.desc_text);
            this.Controls.Add(this.progressBar1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ReadDCMProgressBarForm";
            this.Text = "Novapoint-DCM Reading";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ReadDCMProgressBarForm_FormClosed);
            this.Load += new System.EventHandler(this.ProgressBarForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
