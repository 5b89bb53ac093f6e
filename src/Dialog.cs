using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Controller
{
    /// <summary>
    /// The form also acts as the IProcessCallback for model reading: ReportProgress, SetText and
    /// IsAborting are called by the reader while readModel has the form disabled.
    /// </summary>
    public class Dialog : Form, IProcessCallback
    {

        #region Controls

        private System.Windows.Forms.TextBox txtFileName;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.Label lblGroups;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.DataGridView dataGridGroups;
        private System.Windows.Forms.ContextMenuStrip cntxtMenu;
        private System.Windows.Forms.Button btnHelp;
        private System.Windows.Forms.ToolStripMenuItem cntxMenuCheckAll;
        private System.Windows.Forms.ToolStripMenuItem cntxMenuUnCheckAll;
        private System.Windows.Forms.ToolStripMenuItem cntxMenuSetSameMaterial;
        private System.Windows.Forms.ToolStripMenuItem cntxMenuSetSameCutMode;
        /// <summary>
        /// Public so that code outside the form can reach the bar; it stays hidden except while
        /// readModel forces a read.
        /// </summary>
        public System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button btnMoveUp;
        private System.Windows.Forms.Button btnMoveDown;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Button buttonFileSelect;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.TextBox textBoxMainGroup;

        #endregion

        //The configuration which is edited in this dialog.
        public NovapointPlugin.DcmConfiguration newconfig;

        #region Private Fields

        private IContainer components = null;
        private Controller _controller = null;

        /// <summary>
        /// Main table bound to the grid, with one row per group. getModelData and
        /// dataGridGroups_Sorted replace or refill it, so code must always go through the field
        /// rather than keep a reference to an older table.
        /// </summary>
        private DataTable _dt = new DataTable();//create the entry point for DataGridView
        /// <summary>
        /// Lookup rows for the CutMode combo column: value CutValue, text CutDescr.
        /// </summary>
        DataTable _cutModeDt = new DataTable();//DataGridView subtable
        /// <summary>
        /// Single-column list of material names offered by the Material combo; row 0 is always the
        /// wildcard "*".
        /// </summary>
        DataTable _materialsDt = new DataTable();//DataGridView subtable
        /// <summary>
        /// Lookup rows for the read-only Type combo column, mapping GROUP_TYPE values to translated
        /// names.
        /// </summary>
        DataTable _groupTypeDt = new DataTable();//DataGridView subtable
        /// <summary>
        /// Maps each stored group name to its displayed, possibly translated, name for the
        /// read-only Group combo column. It is refilled on every getModelData.
        /// </summary>
        DataTable _groupNameDt = new DataTable();//DataGridView subtable
        /// <summary>
        /// Must be set before Load: it decides whether _dt gets a CutMode column, whether the grid
        /// gets a cut mode combo, which column widths are used and whether the context menu keeps
        /// its cut mode item.
        /// </summary>
        public bool SupportsCutMode = true;
        
        //The information which is handled in this dialog.
        public PluginReader.PresenterDesign3D model2load = null;
        
        /// <summary>
        /// Grid width at the last column adjustment; adjustColumns spreads the difference between
        /// this and the current width across the columns.
        /// </summary>
        int _gridWidth = 0;
        /// <summary>
        /// Set while adjustColumns is changing column widths, so that SizeChanged does not start a
        /// second adjustment during that time.
        /// </summary>
        bool _adjustIsRunning = false;
        #endregion

        #region Constructor
        public Dialog()
        {
            InitializeComponent();
            // Shared controller used for help and for converting the grid's integer cut mode and
            // type values back to plugin enums.
            _controller = Controller.Instance;
        }
        #endregion

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout and event wiring. The English texts set here are overwritten by setTexts
        /// when the form loads, and the Help button starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Dialog));
            this.txtFileName = new System.Windows.Forms.TextBox();
            this.lblFileName = new System.Windows.Forms.Label();
            this.lblGroups = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.dataGridGroups = new System.Windows.Forms.DataGridView();
            this.cntxtMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.cntxMenuCheckAll = new System.Windows.Forms.ToolStripMenuItem();
            this.cntxMenuUnCheckAll = new System.Windows.Forms.ToolStripMenuItem();
            this.cntxMenuSetSameMaterial = new System.Windows.Forms.ToolStripMenuItem();
            this.cntxMenuSetSameCutMode = new System.Windows.Forms.ToolStripMenuItem();
            this.btnHelp = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.btnMoveDown = new System.Windows.Forms.Button();
            this.btnMoveUp = new System.Windows.Forms.Button();
            this.buttonFileSelect = new System.Windows.Forms.Button();
            this.lblProgress = new System.Windows.Forms.Label();
            this.textBoxMainGroup = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridGroups)).BeginInit();
            this.cntxtMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // txtFileName
            // 
            this.txtFileName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtFileName.Location = new System.Drawing.Point(79, 9);
            this.txtFileName.Name = "txtFileName";
            this.txtFileName.ReadOnly = true;
            this.txtFileName.Size = new System.Drawing.Size(441, 20);
            this.txtFileName.TabIndex = 2;
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Location = new System.Drawing.Point(11, 9);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(39, 13);
            this.lblFileName.TabIndex = 2;
            this.lblFileName.Text = "Model:";
            // 
            // lblGroups
            // 
            this.lblGroups.AutoSize = true;
            this.lblGroups.Location = new System.Drawing.Point(11, 36);
            this.lblGroups.Name = "lblGroups";
            this.lblGroups.Size = new System.Drawing.Size(60, 13);
            this.lblGroups.TabIndex = 4;
            this.lblGroups.Text = "Main group";
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(490, 379);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(81, 23);
            this.btnOk.TabIndex = 5;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(576, 379);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(81, 23);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // dataGridGroups
            // 
            this.dataGridGroups.AllowUserToAddRows = false;
            this.dataGridGroups.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridGroups.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridGroups.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridGroups.ContextMenuStrip = this.cntxtMenu;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dataGridGroups.DefaultCellStyle = dataGridViewCellStyle2;
            this.dataGridGroups.Location = new System.Drawing.Point(12, 65);
            this.dataGridGroups.Name = "dataGridGroups";
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridGroups.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.dataGridGroups.RowHeadersWidth = 30;
            this.dataGridGroups.RowTemplate.Height = 24;
            this.dataGridGroups.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridGroups.Size = new System.Drawing.Size(608, 285);
            this.dataGridGroups.TabIndex = 0;
            this.dataGridGroups.CellMouseEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridGroups_CellMouseEnter);
            this.dataGridGroups.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.OnError);
            this.dataGridGroups.SelectionChanged += new System.EventHandler(this.dataGridGroups_SelectionChanged);
            this.dataGridGroups.Sorted += new System.EventHandler(this.dataGridGroups_Sorted);
            this.dataGridGroups.SizeChanged += new System.EventHandler(this.dataGridGroups_SizeChanged);
            this.dataGridGroups.DragDrop += new System.Windows.Forms.DragEventHandler(this.dataGridGroups_DragDrop);
            this.dataGridGroups.DragEnter += new System.Windows.Forms.DragEventHandler(this.dataGridGroups_DragEnter);
            this.dataGridGroups.DragOver += new System.Windows.Forms.DragEventHandler(this.dataGridGroups_DragOver);
            this.dataGridGroups.DragLeave += new System.EventHandler(this.dataGridGroups_DragLeave);
            // 
            // cntxtMenu
            // 
            this.cntxtMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cntxMenuCheckAll,
            this.cntxMenuUnCheckAll,
            this.cntxMenuSetSameMaterial,
            this.cntxMenuSetSameCutMode});
            this.cntxtMenu.Name = "cntxtMenu";
            this.cntxtMenu.Size = new System.Drawing.Size(179, 92);
            this.cntxtMenu.Opening += new System.ComponentModel.CancelEventHandler(this.cntxtMenu_Opening);
            // 
            // cntxMenuCheckAll
            // 
            this.cntxMenuCheckAll.Name = "cntxMenuCheckAll";
            this.cntxMenuCheckAll.Size = new System.Drawing.Size(178, 22);
            this.cntxMenuCheckAll.Text = "Check All";
            this.cntxMenuCheckAll.Click += new System.EventHandler(this.cntMenuCheckAll_Click);
            // 
            // cntxMenuUnCheckAll
            // 
            this.cntxMenuUnCheckAll.Name = "cntxMenuUnCheckAll";
            this.cntxMenuUnCheckAll.Size = new System.Drawing.Size(178, 22);
            this.cntxMenuUnCheckAll.Text = "Uncheck All";
            this.cntxMenuUnCheckAll.Click += new System.EventHandler(this.cntMenuUnCheckAll_Click);
            // 
            // cntxMenuSetSameMaterial
            // 
            this.cntxMenuSetSameMaterial.Name = "cntxMenuSetSameMaterial";
            this.cntxMenuSetSameMaterial.Size = new System.Drawing.Size(178, 22);
            this.cntxMenuSetSameMaterial.Text = "Set Same Material";
            this.cntxMenuSetSameMaterial.Click += new System.EventHandler(this.cntMenuSetSameMaterial_Click);
            // 
            // cntxMenuSetSameCutMode
            // 
            this.cntxMenuSetSameCutMode.Name = "cntxMenuSetSameCutMode";
            this.cntxMenuSetSameCutMode.Size = new System.Drawing.Size(178, 22);
            this.cntxMenuSetSameCutMode.Text = "Set Same Cut Mode";
            this.cntxMenuSetSameCutMode.Click += new System.EventHandler(this.cntxMenuSetSameCutMode_Click);
            // 
            // btnHelp
            // 
            this.btnHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelp.Location = new System.Drawing.Point(367, 379);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new System.Drawing.Size(81, 23);
            this.btnHelp.TabIndex = 8;
            this.btnHelp.Text = "Help";
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Visible = false;
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Location = new System.Drawing.Point(11, 379);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(261, 23);
            this.progressBar1.Step = 0;
            this.progressBar1.TabIndex = 9;
            this.progressBar1.Visible = false;
            // 
            // btnMoveDown
            // 
            this.btnMoveDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnMoveDown.BackgroundImage = PluginReader.Properties.Resources.down;
            this.btnMoveDown.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnMoveDown.Image = PluginReader.Properties.Resources.down;
            this.btnMoveDown.Location = new System.Drawing.Point(626, 206);
            this.btnMoveDown.Name = "btnMoveDown";
            this.btnMoveDown.Size = new System.Drawing.Size(33, 33);
            this.btnMoveDown.TabIndex = 13;
            this.btnMoveDown.UseVisualStyleBackColor = true;
            this.btnMoveDown.Click += new System.EventHandler(this.btnMoveDown_Click);
            // 
            // btnMoveUp
            // 
            this.btnMoveUp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnMoveUp.BackgroundImage = PluginReader.Properties.Resources.up;
            this.btnMoveUp.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnMoveUp.Image = PluginReader.Properties.Resources.up;
            this.btnMoveUp.Location = new System.Drawing.Point(626, 167);
            this.btnMoveUp.Name = "btnMoveUp";
            this.btnMoveUp.Size = new System.Drawing.Size(33, 33);
            this.btnMoveUp.TabIndex = 12;
            this.btnMoveUp.UseVisualStyleBackColor = true;
            this.btnMoveUp.Click += new System.EventHandler(this.btnMoveUp_Click);
            // 
            // buttonFileSelect
            // 
            this.buttonFileSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonFileSelect.Location = new System.Drawing.Point(526, 7);
            this.buttonFileSelect.Name = "buttonFileSelect";
            this.buttonFileSelect.Size = new System.Drawing.Size(94, 23);
            this.buttonFileSelect.TabIndex = 1;
            this.buttonFileSelect.Text = "Reload";
            this.buttonFileSelect.UseVisualStyleBackColor = true;
            this.buttonFileSelect.Click += new System.EventHandler(this.btnSelectFile_Click);
            // 
            // lblProgress
            // 
            this.lblProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(11, 353);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(13, 13);
            this.lblProgress.TabIndex = 10;
            this.lblProgress.Text = "_";
            this.lblProgress.Visible = false;
            // 
            // textBoxMainGroup
            // 
            this.textBoxMainGroup.Location = new System.Drawing.Point(79, 33);
            this.textBoxMainGroup.Name = "textBoxMainGroup";
            this.textBoxMainGroup.Size = new System.Drawing.Size(541, 20);
            this.textBoxMainGroup.TabIndex = 14;
            // 
            // Dialog
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(668, 424);
            this.Controls.Add(this.textBoxMainGroup);
            this.Controls.Add(this.btnMoveDown);
            this.Controls.Add(this.btnMoveUp);
            this.Controls.Add(this.dataGridGroups);
            this.Controls.Add(this.lblGroups);
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.buttonFileSelect);
            this.Controls.Add(this.txtFileName);
            this.Controls.Add(this.lblFileName);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(676, 451);
            this.Name = "Dialog";
            this.Text = "Novapoint";
            this.Load += new System.EventHandler(this.Dialog_Load);
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.Dialog_HelpRequested);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridGroups)).EndInit();
            this.cntxtMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Form Control
        /// <summary>
        /// Replaces the designer texts with the strings returned by
        /// NovapointPlugin.ModelerServices._ for each English text. initDialog calls it last, after
        /// the grid columns have been built.
        /// </summary>
        private void setTexts()
        {
            //Get texts from resource files...
            this.buttonFileSelect.Text = NovapointPlugin.ModelerServices._("Reload");
            this.lblFileName.Text = NovapointPlugin.ModelerServices._("Model");
            this.Text = NovapointPlugin.ModelerServices._("Novapoint DCM");
            this.lblGroups.Text = NovapointPlugin.ModelerServices._("Main group");
            this.btnHelp.Text = NovapointPlugin.ModelerServices._("Help") + " ...";
            this.btnCancel.Text = NovapointPlugin.ModelerServices._("Cancel");
            this.btnOk.Text = NovapointPlugin.ModelerServices._("OK");
            this.cntxMenuCheckAll.Text = NovapointPlugin.ModelerServices._("Check All");
            this.cntxMenuUnCheckAll.Text = NovapointPlugin.ModelerServices._("Uncheck All");
            this.cntxMenuSetSameMaterial.Text = NovapointPlugin.ModelerServices._("Set Same Material");
            this.cntxMenuSetSameCutMode.Text = NovapointPlugin.ModelerServices._("Set Same Cut Mode");
        }

        private void initDialog()
        { 
            try
            {
                // Starting point for adjustColumns; later resizes are measured against this width.
                _gridWidth = this.dataGridGroups.Width;

                this.openFileDialog1.FileName = "*.dwg";
                this.openFileDialog1.Filter = "DWG files (*.dwg)|*.xml|All files (*.*)|*.*";
                this.openFileDialog1.FilterIndex = 1;
                this.openFileDialog1.RestoreDirectory = true;


                // Binding here makes the grid auto-generate one column per _dt column; these are
                // then removed by name and replaced.
                dataGridGroups.DataSource = _dt;

                // Combo columns go in from index 1 onward, keeping Selected at 0. With cut mode
                // this gives Group 1, Material 2, CutMode 3 and Type 4, the indices that
                // cntxtMenu_Opening switches on.
                int insertAtIndex = 1;
                //Set columns
                //Group Column
                {
                    DataGridViewComboBoxColumn cb = new DataGridViewComboBoxColumn();
                    // Read-only with DisplayStyle Nothing, so the cell shows the translated name
                    // from _groupNameDt as plain text while the bound value stays the real group
                    // name.
                    cb.DataSource = _groupNameDt;
                    cb.Name = "Group";
                    cb.ValueMember = "GroupNameValue";
                    cb.DisplayMember = "GroupNameDescr";
                    cb.DataPropertyName = "Group";
                    cb.HeaderText = NovapointPlugin.ModelerServices._("Group");
                    cb.ReadOnly = true;
                    cb.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
                    cb.SortMode = DataGridViewColumnSortMode.Automatic;
                    this.dataGridGroups.Columns.Remove("Group");
                    this.dataGridGroups.Columns.Insert(insertAtIndex++, cb);
                }

                //Materials Column
                {
                    DataGridViewComboBoxColumn cb = new DataGridViewComboBoxColumn();
                    cb.DataSource = _materialsDt;
                    cb.Name = "Material";
                    cb.ValueMember = "Material";
                    cb.DisplayMember = "Material";
                    cb.DataPropertyName = "Material";
                    cb.HeaderText = NovapointPlugin.ModelerServices._("Material");
                    cb.SortMode = DataGridViewColumnSortMode.Automatic;
                    this.dataGridGroups.Columns.Remove("Material");
                    this.dataGridGroups.Columns.Insert(insertAtIndex++, cb);
                }

                //Cut Mode Column
                if( SupportsCutMode )
                {
                    // Only created when _dt has a CutMode column; otherwise Type takes index 3.
                    DataGridViewComboBoxColumn cb = new DataGridViewComboBoxColumn();
                    cb.DataSource = _cutModeDt;
                    cb.Name = "CutMode";
                    cb.ValueMember = "CutValue";
                    cb.DisplayMember = "CutDescr";
                    cb.DataPropertyName = "CutMode";
                    cb.HeaderText = NovapointPlugin.ModelerServices._("Cut Mode");
                    cb.SortMode = DataGridViewColumnSortMode.Automatic;
                    this.dataGridGroups.Columns.Remove("CutMode");
                    this.dataGridGroups.Columns.Insert(insertAtIndex++, cb);
                }

                //Group Type Column
                {
                    DataGridViewComboBoxColumn cb = new DataGridViewComboBoxColumn();
                    cb.DataSource = _groupTypeDt;
                    cb.Name = "Type";
                    cb.ValueMember = "GroupTypeValue";
                    cb.DisplayMember = "GroupTypeDescr";
                    cb.DataPropertyName = "Type";
                    cb.HeaderText = NovapointPlugin.ModelerServices._("Type");
                    cb.ReadOnly = true;
                    cb.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
                    cb.SortMode = DataGridViewColumnSortMode.Automatic;
                    this.dataGridGroups.Columns.Remove("Type");
                    this.dataGridGroups.Columns.Insert(insertAtIndex++, cb);
                }


                // Both sets of widths add up to about the same total: 60+180+90+90+100 = 520 with
                // cut mode and 78+198+108+118 = 502 without, where the 90 of the missing column is
                // spread as 18 more on each of the other four.
                if (SupportsCutMode)
                {
                    dataGridGroups.Columns["Selected"].Width = 60;
                    dataGridGroups.Columns["Group"].Width = 180;
                    dataGridGroups.Columns["Material"].Width = 90;
                    dataGridGroups.Columns["CutMode"].Width = 90;
                    dataGridGroups.Columns["Type"].Width = 100;
                }
                else
                {
                    dataGridGroups.Columns["Selected"].Width = 78;
                    dataGridGroups.Columns["Group"].Width = 198;
                    dataGridGroups.Columns["Material"].Width = 108;
                    dataGridGroups.Columns["Type"].Width = 118;
                }

                this.dataGridGroups.Columns["Selected"].HeaderText = NovapointPlugin.ModelerServices._("Selected");

                toolTip1.SetToolTip(this.btnMoveUp, NovapointPlugin.ModelerServices._("Move row up"));
                toolTip1.SetToolTip(this.btnMoveDown, NovapointPlugin.ModelerServices._("Move row down"));
                setTexts();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + ex.StackTrace);
            }
        }//initDialog


        /// <summary>
        /// Fills the cut mode lookup with its columns and four rows. Clear removes rows only while
        /// this method adds columns, so it must run once per dialog, as Dialog_Load does.
        /// </summary>
        void initCutModeDataTable()
        {
            _cutModeDt.Clear();

            // Declare DataColumn and DataRow variables.
            DataColumn column;

            // CutValue
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.Int32");
            column.AllowDBNull = false;
            column.Caption = "CutValue";
            column.ColumnName = "CutValue";
            column.DefaultValue = 1;
            _cutModeDt.Columns.Add(column);

            // CutDescr
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.AllowDBNull = false;
            column.Caption = "CutDescr";
            column.ColumnName = "CutDescr";
            column.DefaultValue = "";
            _cutModeDt.Columns.Add(column);

            DataRow row;
            row = _cutModeDt.NewRow();
            row["CutValue"] = (int)NovapointPlugin.CUT_MODE.NO_CUT;
            row["CutDescr"] = NovapointPlugin.ModelerServices._("No Cut");
            _cutModeDt.Rows.Add(row);

            row = _cutModeDt.NewRow();
            row["CutValue"] = (int)NovapointPlugin.CUT_MODE.CUT;
            row["CutDescr"] = NovapointPlugin.ModelerServices._("Cut");
            _cutModeDt.Rows.Add(row);

            row = _cutModeDt.NewRow();
            row["CutValue"] = (int)NovapointPlugin.CUT_MODE.WELD;
            row["CutDescr"] = NovapointPlugin.ModelerServices._("Weld");
            _cutModeDt.Rows.Add(row);

            // Value 0 matches the default of _dt's CutMode column, so a row that has no cut mode
            // still has a matching combo item.
            row = _cutModeDt.NewRow();
            row["CutValue"] = 0;
            row["CutDescr"] = NovapointPlugin.ModelerServices._("");
            _cutModeDt.Rows.Add(row);

        }

        /// <summary>
        /// Only defines the columns; rows are added per group in getModelData. Like the other init
        /// methods, it must run once because the columns are added again on each call.
        /// </summary>
        void initGroupNameDataTable()
        {
            _groupNameDt.Clear();

            // Declare DataColumn and DataRow variables.
            DataColumn column;

            // GroupNameValue
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.AllowDBNull = false;
            column.Caption = "GroupNameValue";
            column.ColumnName = "GroupNameValue";
            column.DefaultValue = 1;
            _groupNameDt.Columns.Add(column);

            // GroupNameDescr
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.AllowDBNull = false;
            column.Caption = "GroupNameDescr";
            column.ColumnName = "GroupNameDescr";
            column.DefaultValue = "";
            _groupNameDt.Columns.Add(column);
        }

        /// <summary>
        /// Builds the group type lookup: one row per GROUP_TYPE value with its translated
        /// description. Each value is stored into an Int32 column, matching the int held in _dt's
        /// Type column.
        /// </summary>
        void initGroupTypeDataTable()
        {
            _groupTypeDt.Clear();

            // Declare DataColumn and DataRow variables.
            DataColumn column;

            // GroupTypeValue
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.Int32");
            column.AllowDBNull = false;
            column.Caption = "GroupTypeValue";
            column.ColumnName = "GroupTypeValue";
            column.DefaultValue = 1;
            _groupTypeDt.Columns.Add(column);

            // GroupTypeDescr
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.AllowDBNull = false;
            column.Caption = "GroupTypeDescr";
            column.ColumnName = "GroupTypeDescr";
            column.DefaultValue = "";
            _groupTypeDt.Columns.Add(column);

            DataRow row;
            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.OTHER_GROUP;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Other Group");
            _groupTypeDt.Rows.Add(row);

            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.SURFACE;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Surface");
            _groupTypeDt.Rows.Add(row);

            
            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.BREAKLINE;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Breakline");
            _groupTypeDt.Rows.Add(row);

            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.NETWORK;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Pipe Network");
            _groupTypeDt.Rows.Add(row);

            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.ALIGNMENT;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Alignment");
            _groupTypeDt.Rows.Add(row);

            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.CORRIDORS;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Corridor Surface");
            _groupTypeDt.Rows.Add(row);



            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.AREAS;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Area");
            _groupTypeDt.Rows.Add(row);


            // ASSEMBLY
            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.ASSEMBLY;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Assembly");
            _groupTypeDt.Rows.Add(row);

            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.SOLID;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Solid");
            _groupTypeDt.Rows.Add(row);

            row = _groupTypeDt.NewRow();
            row["GroupTypeValue"] = NovapointPlugin.GROUP_TYPE.POINT;
            row["GroupTypeDescr"] = NovapointPlugin.ModelerServices._("Point");
            _groupTypeDt.Rows.Add(row);
    

        }


        /// <summary>
        /// Defines the single Material column. It is separate from initMaterials because the rows
        /// are refilled on every model load while the column must be added only once.
        /// </summary>
        void initMaterialsDataTable()
        {
            DataColumn column;

            // Material
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.AllowDBNull = false;
            column.Caption = "Material";
            column.ColumnName = "Material";
            column.DefaultValue = "";
            _materialsDt.Columns.Add(column);
        }

        /// <summary>
        /// Rebuilds the material list in priority order: the wildcard first, then the preference
        /// list, then any config material not already seen, then any model material not already
        /// seen. newconfig and model2load must both be set.
        /// </summary>
        void initMaterials()
        {
            _materialsDt.Clear();
            DataRow row;

            // Add wildcard material
            row = _materialsDt.NewRow();
            row["Material"] = "*";
            _materialsDt.Rows.Add(row);

            // Include materials from preferences:
            List<string> materiallist = NovapointPlugin.ModelerServices.getMaterialList();
            // Records every name already added, so that a material that appears in the
            // preferences, the config and the model gets only one row from the later two sources.
            // Duplicates inside the preference list itself are all added.
            Dictionary<string, int> matFound = new Dictionary<string, int>();
            foreach (var mat in materiallist)
            {
                row = _materialsDt.NewRow();
                row["Material"] = mat;
                _materialsDt.Rows.Add(row);
                if (!matFound.ContainsKey(mat))
                    matFound.Add(mat, 1);    // Remember all materials currently found so we dont add them more than once
            }

            // Add materials from the config
            for (int ii = 0; ii < newconfig.groups.Count; ii++)
            {
                if (!matFound.ContainsKey(newconfig.groups[ii].materialName))
                {
                    matFound.Add(newconfig.groups[ii].materialName, 1);
                    // Single quotes are doubled because that is how a quote is escaped in a
                    // DataTable filter expression; the lower-case column name still resolves,
                    // since column lookup falls back to a case-insensitive match.
                    DataRow[] dr = _materialsDt.Select("material = '" + newconfig.groups[ii].materialName.Replace("'", "''") + "'");
                    if (dr.Length == 0) // If not found in material list
                    {
                        DataRow newRow = _materialsDt.NewRow();
                        newRow["Material"] = newconfig.groups[ii].materialName;
                        _materialsDt.Rows.Add(newRow);
                    }
                }
            }

            // Include materials from the model
            foreach( var m in model2load.materials )
            {
                if (!matFound.ContainsKey(m.name))
                {
                    matFound.Add(m.name, 1);
                    DataRow newRow = _materialsDt.NewRow();
                    newRow["Material"] = m.name;
                    _materialsDt.Rows.Add(newRow);
                }
            }
        }

        /// <summary>
        /// Defines _dt's columns in the order Selected, Group, Material, optional CutMode, Type.
        /// initDialog and getModelData look these names up, so renaming one means changing it
        /// everywhere.
        /// </summary>
        void initDataTable()
        {
            _dt.Clear();
            // Declare DataColumn variable.
            DataColumn column;

            // Create new DataColumn, set DataType, ColumnName and add to DataTable.   

            // Selected from filter
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.Boolean");
            column.AllowDBNull = false;
            column.Caption = "Selected";
            column.ColumnName = "Selected";
            column.DefaultValue = true;
            _dt.Columns.Add(column);

            // Create second column.
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.AllowDBNull = false;
            column.Caption = "Group";
            column.ColumnName = "Group";
            column.DefaultValue = "";
            _dt.Columns.Add(column);

            // Create third column.
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.AllowDBNull = false;
            column.Caption = "Material";
            column.ColumnName = "Material";
            column.DefaultValue = "";
            _dt.Columns.Add(column);

            if (SupportsCutMode)
            {
                // Create next column.
                column = new DataColumn();
                column.DataType = System.Type.GetType("System.Int32");
                column.AllowDBNull = false;
                column.Caption = "CutMode";
                column.ColumnName = "CutMode";
                column.DefaultValue = 0;
                _dt.Columns.Add(column);
            }

            // Create next column.
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.Int32");
            column.AllowDBNull = false;
            column.Caption = "Type";
            column.ColumnName = "Type";
            column.DefaultValue = 0;
            _dt.Columns.Add(column);
        }

        /// <summary>
        /// With ForceRead, rereads the model file into model2load and copies its main group and
        /// groups into newconfig. Without it, only shows the current config values. Either way it
        /// refreshes the text boxes and the column layout; it returns false only when the read
        /// fails.
        /// </summary>
        bool readModel(String modelName, Boolean bUI, bool ForceRead)
        {
            // The WorkingState object is disposed when this block is left, including on the early
            // return after a failed read.
            using (new WorkingState(this))
            {
                if (ForceRead)
                {
                    lblProgress.Visible = progressBar1.Visible = true;
                    progressBar1.Value = 0;
                    // The form is disabled during the read because ReportProgress and SetText call
                    // Application.DoEvents; without this, clicks could be processed in the middle
                    // of reading.
                    Enabled = false;
                    if (!model2load.NovapointRead(modelName, false, this))
                    {
                        MessageBox.Show("Error: " + PluginReader.PresenterDesign3D.LastErrorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Enabled = true;
                        lblProgress.Visible = progressBar1.Visible = false;
                        return false;
                    }

                    newconfig.MainGroup = model2load.mainGroupName;
                    // newconfig now shares the model's group list, so the material defaults set
                    // later in getModelData change the model's group objects too.
                    newconfig.groups = model2load.groups;

                    Enabled = true;
                    lblProgress.Visible = progressBar1.Visible = false;
                }
                this.txtFileName.Text = newconfig.Filename;
                this.textBoxMainGroup.Text = newconfig.MainGroup;
                adjustColumns();
                lblProgress.Text = NovapointPlugin.ModelerServices._("Ready");
            }
            return true;
        }//ReadModel

        /// <summary>
        /// Reload: clears the groups and forces a fresh read of the file shown in the read-only
        /// file name box. Nothing happens when that box is empty.
        /// </summary>
        void btnSelectFile_Click(object sender, EventArgs e)
        {
            if (this.txtFileName.Text.Length > 0)
            {
                newconfig.groups.Clear();
                getModelData(this.txtFileName.Text, true, true);
            }
        }

        /// <summary>
        /// Repopulates the grid: clears _dt, reads or shows the model through readModel, rebuilds
        /// the material and group name lookups, then adds one _dt row per group. It stops and
        /// returns false when reading fails, leaving _dt empty.
        /// </summary>
        bool getModelData(String Model, Boolean bUI, bool forceRead)
        {
            _dt.Rows.Clear();
            if (!readModel(Model, bUI, forceRead))
                return false;


            // Materials must be rebuilt before the loop below, which checks each group's material
            // against this list.
            initMaterials(); //Add materialList from preferences to the DataGridView

            _groupNameDt.Clear();
            string groupName, groupNameDescr;
            for (int ii = 0; ii < newconfig.groups.Count; ii++)
            {
                groupName = newconfig.groups[ii].name;
                groupNameDescr = tanslateGroupName(groupName);
                DataRow groupNameRow = _groupNameDt.NewRow();
                groupNameRow["GroupNameValue"] = groupName;
                groupNameRow["GroupNameDescr"] = groupNameDescr;
                _groupNameDt.Rows.Add(groupNameRow);
            }
            DataRow dr;
            for (int ii = 0; ii < newconfig.groups.Count; ii++)
            {
                NovapointPlugin.MgdPluginGroup grp = newconfig.groups[ii];

                // An empty material becomes the first preference material, which is row 1 because
                // row 0 is "*". If the table holds only the wildcard, the group gets "*".
                if (grp.materialName.Length == 0)
                {
                    //No preferred material availeble, so use default
                    if (_materialsDt.Rows.Count > 1)
                        grp.materialName = _materialsDt.Rows[1]["Material"].ToString();  //First value is index 1
                    else
                        grp.materialName = "*";                     //No materials or colours are defined
                }
                // Check if material is acceptable for preferences
                DataRow[] matRows = _materialsDt.Select("material = '" + grp.materialName.Replace("'", "''") + "'");
                // A material missing from the combo list would be a value the combo cannot show,
                // so such a group falls back to "*".
                if (matRows.Length == 0)   // No matching material in preferences
                    grp.materialName = "*";

                dr = _dt.NewRow();
                dr["Selected"] = grp.selected;
                dr["Group"] = grp.name;
                dr["Material"] = grp.materialName;
                if (SupportsCutMode)
                    dr["CutMode"] = (int)grp.cutMode;
                dr["Type"] = grp.type;
                _dt.Rows.Add(dr);
            }
            //Sort by groupname, like alfabetical order
            string direction = "ASC";
            // Sorting the view and copying it with ToTable gives a new table whose physical row
            // order is alphabetical by Group, so row indices in _dt match the grid's display
            // order.
            _dt.DefaultView.Sort = string.Format("{0} {1}", "Group", direction);
            _dt = _dt.DefaultView.ToTable();  //need to do this, to convert Dataview to datatable.

            //Bind the grid to the datatable
            dataGridGroups.DataSource = _dt;
            return true;
        }//getModelData

        /// <summary>
        /// Only names ending in "_Breakline" change, and Replace swaps every occurrence of that
        /// suffix text: "Road_Breakline" becomes "Road_" followed by the translated word. Other
        /// names are returned unchanged.
        /// </summary>
        private string tanslateGroupName(string name) 
        {
            string translatedName = name;
            if (name.EndsWith("_Breakline"))
                translatedName = name.Replace("_Breakline", "_" + NovapointPlugin.ModelerServices._("Breakline"));
            return translatedName;
        }

        /// <summary>
        /// Setup order matters: the _dt columns come first so that initDialog can replace the
        /// grid's generated columns, the lookup tables need their columns before the combos bind to
        /// them, and the config values are read only after that. If the first load fails, the
        /// dialog closes with Cancel.
        /// </summary>
        void Dialog_Load(object sender, EventArgs e)
        {
            dataGridGroups.EditMode = DataGridViewEditMode.EditOnEnter;
            initDataTable();
            initCutModeDataTable();
            initGroupTypeDataTable();
            initMaterialsDataTable();
            initGroupNameDataTable();
            initDialog();

            // Fill sub tables: material
            initMaterials();

            //Fill from filename, first time the dialog is shown
            this.textBoxMainGroup.Text = newconfig.MainGroup;
            txtFileName.Text = newconfig.Filename;

            lblProgress.Text = NovapointPlugin.ModelerServices._("Ready");
            progressBar1.Value = 0;

            // forceRead is false here, so the first showing uses the groups already in newconfig
            // instead of rereading the file.
            if (!getModelData(newconfig.Filename, true, false))    // True if initialize was successful
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            if (!SupportsCutMode)
            {
                cntxtMenu.Items.Remove(cntxMenuSetSameCutMode);
                // Shrinking the remembered width by 10 makes adjustColumns see a 10 pixel gain.
                // With the four columns left this exceeds its threshold of 4, so each of the first
                // three columns grows by 10/4 = 2 and the last column takes the remainder.
                this._gridWidth -= 10;
                adjustColumns();
            }
            ActiveControl = btnOk;
        }// Dialog_Load

        void cntxtMenuItemsetMaterial_Click(object sender, EventArgs e)
        {
            for (int ii = 0; ii < dataGridGroups.SelectedRows.Count; ii++)
            {
                DataGridViewRow row = dataGridGroups.SelectedRows[ii];
                row.Cells["Material"].Value = "B_Col_DBlue";
            }
        }

        /// <summary>
        /// Runs before the form closes with OK, because the button's DialogResult is OK. It
        /// rebuilds newconfig.groups from _dt in the displayed row order.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            newconfig.groups.Clear();
            newconfig.MainGroup = textBoxMainGroup.Text;
            // The priority grows only after a selected row, so an unselected row shares the number
            // of the next selected row: for selected, unselected, selected the priorities are 1,
            // 2, 2.
            int priorityIndex = 1;
            for (int ii = 0; ii < _dt.Rows.Count; ii++)
            {
                bool selected = (bool)_dt.Rows[ii]["Selected"];

                DataRow dr = _dt.Rows[ii];
                NovapointPlugin.CUT_MODE cutMode = NovapointPlugin.CUT_MODE.NO_CUT;
                if (SupportsCutMode)
                    cutMode = _controller.convertCutMode((int)dr["CutMode"]);
                NovapointPlugin.MgdPluginGroup grp = new NovapointPlugin.MgdPluginGroup(
                    dr["Group"].ToString(),
                    dr["material"].ToString(),
                    cutMode,
                    _controller.convertGroupType((int)dr["Type"]),
                    (bool)dr["Selected"],
                    priorityIndex);
                newconfig.groups.Add(grp);
                if (selected)
                    priorityIndex++;

            }
        }

        /// <summary>
        /// Inserts a copy above the row and removes the original, which the insert has pushed down
        /// by one. For A,B,C and index 1: the insert gives B',A,B,C, and removing index 2 leaves
        /// B',A,C. On the first row the index would be -1; the Up button is disabled there by
        /// SelectionChanged, and the caller catches any exception.
        /// </summary>
        void moveRowUp(int rowIndex)
        {
            DataRow row = _dt.NewRow();
            row.ItemArray = _dt.Rows[rowIndex].ItemArray;
            _dt.Rows.InsertAt(row, rowIndex - 1);
            _dt.Rows.RemoveAt(rowIndex + 1);
        }

        /// <summary>
        /// Inserts a copy two places down and removes the original. For A,B,C and index 1: the
        /// insert gives A,B,C,B', and removing index 1 leaves A,C,B'.
        /// </summary>
        void moveRowDown(int rowIndex)
        {
            DataRow row = _dt.NewRow();
            row.ItemArray = _dt.Rows[rowIndex].ItemArray;
            _dt.Rows.InsertAt(row, rowIndex + 2);
            _dt.Rows.RemoveAt(rowIndex);
        }

        void dataGridGroups_SizeChanged(object sender, EventArgs e)
        {
            if (!_adjustIsRunning)
                adjustColumns();
        }

        /// <summary>
        /// Spreads the change in grid width evenly over all columns except the last, which then
        /// fills whatever width remains. With 5 columns and a 23 pixel gain, the first four each
        /// grow by 23/5 = 4. A change no larger than the column count, such as 3 pixels for 5
        /// columns, does nothing and leaves _gridWidth unchanged, so small resizes add up until
        /// they pass the threshold.
        /// </summary>
        void adjustColumns()
        {
            int diff = dataGridGroups.Width - _gridWidth;
            int count = dataGridGroups.Columns.Count;
            if (count == 0)
                return;
            if (Math.Abs(diff) > count)
            {
                _adjustIsRunning = true;
                ScrollBars scrollBars = dataGridGroups.ScrollBars;
                // The width already in use starts with the row headers plus the vertical scroll
                // bar when it can be shown. The last column gets the grid width minus that total,
                // minus the other columns, minus 10 more pixels.
                int width = dataGridGroups.RowHeadersWidth;
                if (scrollBars == ScrollBars.Both || scrollBars == ScrollBars.Vertical)
                    width += System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
                for (int i = 0; i < dataGridGroups.Columns.Count - 1; i++)
                {
                    DataGridViewColumn col = dataGridGroups.Columns[i];
                    col.Width += diff / count;
                    width += col.Width;
                }
                dataGridGroups.Columns[count - 1].Width = dataGridGroups.Width - width - 10;
                _gridWidth = dataGridGroups.Width;
                _adjustIsRunning = false;
            }
        }

        private void btnHelp_Click(object sender, EventArgs e)
        {
            _controller.showHelp();
        }

        /// <summary>
        /// Enables only the menu items that make sense for the column the mouse last entered:
        /// Selected and Group (0, 1) allow check/uncheck, Material (2) allows copying material, and
        /// column 3 allows copying cut mode when that column exists.
        /// </summary>
        private void cntxtMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (mouseLocation == null)
                return;
            switch (mouseLocation.ColumnIndex)
            {
                case 0:
                case 1:
                    cntxMenuCheckAll.Enabled = true;
                    cntxMenuUnCheckAll.Enabled = true;
                    cntxMenuSetSameMaterial.Enabled = false;
                    cntxMenuSetSameCutMode.Enabled = false;
                    break;
                case 2:  //Material
                    cntxMenuCheckAll.Enabled = false;
                    cntxMenuUnCheckAll.Enabled = false;
                    cntxMenuSetSameMaterial.Enabled = true;
                    cntxMenuSetSameCutMode.Enabled = false;
                    break;
                case 3:
                    cntxMenuCheckAll.Enabled = false;
                    cntxMenuUnCheckAll.Enabled = false;
                    cntxMenuSetSameMaterial.Enabled = false;
                    cntxMenuSetSameCutMode.Enabled = SupportsCutMode;
                    break;
                case 4:
                    cntxMenuCheckAll.Enabled = false;
                    cntxMenuUnCheckAll.Enabled = false;
                    cntxMenuSetSameMaterial.Enabled = false;
                    cntxMenuSetSameCutMode.Enabled = false;
                    break;
            }
        }

        private void cntMenuCheckAll_Click(object sender, EventArgs e)
        {
            if (mouseLocation == null)
                return;
            int colindex = mouseLocation.ColumnIndex;
            if (colindex == 0 || colindex == 1)
                checkAllSelected(true);
        }

        /// <summary>
        /// With fewer than two rows selected it sets every row; otherwise it sets only the selected
        /// rows. Grid row indices are used directly as _dt indices, which relies on _dt's order
        /// matching the display.
        /// </summary>
        void checkAllSelected(bool check)
        {
            if (dataGridGroups.SelectedRows.Count < 2)
            {
                // Mark all in grid
                for (int ii = 0; ii < _dt.Rows.Count; ii++)
                {
                    DataRow dr = _dt.Rows[ii];
                    dr["Selected"] = check;
                }
            }
            else
            {
                // Mark only if row is selected
                for (int ii = 0; ii < dataGridGroups.SelectedRows.Count; ii++)
                {
                    int selectedRow = dataGridGroups.SelectedRows[ii].Index;
                    DataRow dr = _dt.Rows[selectedRow];
                    dr["Selected"] = check;
                }
            }
        }

        private void cntMenuUnCheckAll_Click(object sender, EventArgs e)
        {
            if (mouseLocation == null)
                return;
            int colindex = mouseLocation.ColumnIndex;
            if (colindex == 0 || colindex == 1)
                checkAllSelected(false);
        }

        private void cntMenuSetSameMaterial_Click(object sender, EventArgs e)
        {
            if (mouseLocation == null)
                return;
            int rowIndex = mouseLocation.RowIndex;
            if (rowIndex < 0)   //No row selected
                return;
            setSameMaterial(rowIndex);
        }

        /// <summary>
        /// Copies the material of the row the mouse last entered to every selected row, including
        /// that row itself if it is selected.
        /// </summary>
        void setSameMaterial(int rowIndex)
        {
            int count = dataGridGroups.SelectedRows.Count;
            string material = _dt.Rows[rowIndex]["Material"] as string;
            for (int ii = 0; ii < count; ii++)
            {
                int selectedRow = dataGridGroups.SelectedRows[ii].Index;
                _dt.Rows[selectedRow]["Material"] = material;
            }
        }

        /// <summary>
        /// Last cell the mouse entered, kept for the context menu handlers. It is null until the
        /// mouse first enters a cell, and its RowIndex is -1 for header cells, which the Set Same
        /// handlers reject.
        /// </summary>
        DataGridViewCellEventArgs mouseLocation;
        private void dataGridGroups_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            mouseLocation = e;
        }

        private void cntxMenuSetSameCutMode_Click(object sender, EventArgs e)
        {
            if (mouseLocation == null)
                return;
            int rowIndex = mouseLocation.RowIndex;
            if (rowIndex < 0)   //No row selected
                return;
            setSameCutMode(rowIndex);
        }

        /// <summary>
        /// Same as setSameMaterial but for the CutMode column; it is only reachable when
        /// SupportsCutMode is true, because the menu item is otherwise removed.
        /// </summary>
        void setSameCutMode(int rowIndex)
        {
            int count = dataGridGroups.SelectedRows.Count;
            int cutMode = (int)_dt.Rows[rowIndex]["CutMode"];
            for (int ii = 0; ii < count; ii++)
            {
                int selectedRow = dataGridGroups.SelectedRows[ii].Index;
                _dt.Rows[selectedRow]["CutMode"] = cutMode;
            }
        }

        private void dataGridGroups_DragOver(object sender, DragEventArgs e)
        {
            System.Diagnostics.Debug.Print(System.Environment.NewLine + "DragOver=" + mouseLocation.RowIndex.ToString() + mouseLocation.ColumnIndex.ToString());
        }

        private void dataGridGroups_DragDrop(object sender, DragEventArgs e)
        {
            System.Diagnostics.Debug.Print(System.Environment.NewLine + "DragDrop=" + mouseLocation.RowIndex.ToString() + mouseLocation.ColumnIndex.ToString());
        }

        private void dataGridGroups_DragEnter(object sender, DragEventArgs e)
        {
            System.Diagnostics.Debug.Print(System.Environment.NewLine + "Enter=" + mouseLocation.RowIndex.ToString() + mouseLocation.ColumnIndex.ToString());
        }

        private void dataGridGroups_DragLeave(object sender, EventArgs e)
        {
            System.Diagnostics.Debug.Print(System.Environment.NewLine + "Leave=" + mouseLocation.RowIndex.ToString() + mouseLocation.ColumnIndex.ToString());
        }

        /// <summary>
        /// After the move, the row is selected at its new position and made current, so repeated
        /// clicks keep moving the same row. Any exception from an out-of-range index is caught and
        /// ignored.
        /// </summary>
        private void btnMoveUp_Click(object sender, EventArgs e)
        {
            try
            {
                DataGridViewRow selectedRow = dataGridGroups.CurrentRow;
                if (selectedRow != null)
                {
                    int rowIndex = selectedRow.Index;
                    moveRowUp(rowIndex);
                    dataGridGroups.ClearSelection();
                    dataGridGroups.Rows[rowIndex - 1].Selected = true;
                    dataGridGroups.CurrentCell = dataGridGroups.Rows[rowIndex - 1].Cells[0];
                }
            }
            catch
            {
            }
        }

        private void btnMoveDown_Click(object sender, EventArgs e)
        {
            try
            {
                DataGridViewRow selectedRow = dataGridGroups.CurrentRow;
                if (selectedRow != null)
                {
                    int rowIndex = selectedRow.Index;
                    moveRowDown(rowIndex);
                    dataGridGroups.ClearSelection();
                    dataGridGroups.Rows[rowIndex + 1].Selected = true;
                    dataGridGroups.CurrentCell = dataGridGroups.Rows[rowIndex + 1].Cells[0];
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Enables the move buttons for a single selected row: Up is disabled on the first row and
        /// Down on the last. When more than one row is selected, both are disabled because the
        /// moves act on one row only.
        /// </summary>
        private void dataGridGroups_SelectionChanged(object sender, EventArgs e)
        {
            if (dataGridGroups.Rows.Count == 0)
                return;
            if (dataGridGroups.SelectedRows.Count > 1)
            {
                btnMoveDown.Enabled = false;
                btnMoveUp.Enabled = false;
            }
            else
            {
                if (dataGridGroups.Rows[0].Selected)
                {
                    btnMoveUp.Enabled = false;
                    btnMoveDown.Enabled = true;
                }
                else if (dataGridGroups.Rows[dataGridGroups.Rows.Count-1].Selected)
                {
                    btnMoveUp.Enabled = true;
                    btnMoveDown.Enabled = false;
                }
                else
                {
                    btnMoveUp.Enabled = true;
                    btnMoveDown.Enabled = true;
                }
            }
        }

        private void Dialog_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            _controller.showHelp();
        }

        private void checkBoxCurrentDWG_CheckedChanged(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// Because a handler is attached, the grid does not show its default error dialog for a
        /// cell value it cannot display or parse; leaving the event arguments untouched discards
        /// the error.
        /// </summary>
        private void OnError(object sender, DataGridViewDataErrorEventArgs e)
        { 
        }

        #endregion

        #region Progress
        /// <summary>
        /// Converts val of nTotal to a whole percentage, capped at 100: val 3 of 8 gives 300/8 =
        /// 37. A total of 0 counts as done and shows 100. DoEvents lets the bar repaint while the
        /// read runs on the UI thread.
        /// </summary>
        public void ReportProgress(int val, int nTotal)
        {
            int progress = 100;
            if (nTotal != 0)
                progress = 100 * val / nTotal;
            if (progress > 100)
                progress = 100;
            progressBar1.Value = progress;
            Application.DoEvents();
        }
        public void SetText(String text)
        {
            lblProgress.Text = text;
            Application.DoEvents();
        }

        /// <summary>
        /// Always false, so a reader polling this callback never gets an abort request.
        /// </summary>
        public bool IsAborting
        {
            get
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// After the user sorts by a header, copies the rows in their displayed order into a clone
        /// and refills _dt from it. This keeps _dt's physical order equal to what the user sees,
        /// which moveRowUp, checkAllSelected and btnOk_Click rely on.
        /// </summary>
        private void dataGridGroups_Sorted(object sender, EventArgs e)
        {
            if (dataGridGroups.SortedColumn == null)
                return;
            int colIndex = dataGridGroups.SortedColumn.Index;
            if (_dt.Rows.Count > 0)
            {
                DataTable newDt = _dt.Clone();
                // Convert to sorted datatable

                for (int i = 0; i < dataGridGroups.Rows.Count; ++i)
                {
                    // Rows not backed by a DataRowView are skipped instead of copied.
                    DataRowView drv = dataGridGroups.Rows[i].DataBoundItem as DataRowView;
                    if (drv == null)
                        continue;

                    newDt.Rows.Add(drv.Row.ItemArray);

                }
                //copy back
                _dt.Clear();
                for (int i = 0; i < newDt.Rows.Count; i++)
                {
                    _dt.Rows.Add(newDt.Rows[i].ItemArray);
                }

            }
        }//dataGridGroups_Sorted

    }
}
