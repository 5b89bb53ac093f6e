/*
 * Defines the data model for material-mapping configurations: a progress callback interface, the
 * numeric cut-mode and group-type codes, one group's mapping settings, and a configuration that
 * owns a list of groups. A group is copied with a plain member copy. Cloning a configuration
 * builds a new list of cloned groups, so edits to the copy do not reach the original.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;


/// <summary>
/// Implementers receive progress as a current value out of a total, and expose IsAborting, which
/// callers can poll to stop early.
/// </summary>
public interface IProcessCallback
{
    void ReportProgress(int val, int nTotal);
    void SetText(string text);

    bool IsAborting { get; }
}
namespace NovapointPlugin
{
	public delegate List<string> delegateGetMateriaList();   
	
	/// <summary>
	/// Controller.convertCutMode compares incoming integers against these values, but it recognises
	/// only the first three.
	/// </summary>
	public enum CUT_MODE
	{
		NO_CUT = 0,
		CUT = 1,
		WELD = 2,
		CUT_DONT_INSERT = 3,
		WELD_DONT_INSERT = 4,
		INSERT_FOR_CUTTING = 5,
		NOT_USED = 6,
	};

	public enum GROUP_TYPE 
	{
		OTHER_GROUP = 0,
		SURFACE = 1,
		BREAKLINE = 2,
		NETWORK = 3,
		ALIGNMENT = 4,
		CORRIDORS = 5,          // NOT IN USE
		AREAS = 6,
		ASSEMBLY = 7,
		SOLID = 8,
		POINT = 9,
		NOT_INITIALIZED = 10    // Used for deciding whether type is loaded from xml
	};

	
	public class MgdPluginGroup : System.ICloneable 
	{
        private string _name;
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string materialName
        {
            get { return _materialName; }
            set { _materialName = value; }
        }
        public CUT_MODE cutMode
        {
            get { return _cutMode; }
            set { _cutMode = value; }
        }
        public GROUP_TYPE type
        {
            get { return _type; }
            set { _type = value; }
        }
        public bool selected
        {
            get { return _selected; }
            set { _selected = value; }
        }
        public int groupIndex
        {
            get { return _groupIndex; }
            set { _groupIndex = value; }
        }

        /// <summary>
        /// The NonSerialized attribute keeps this flag out of runtime serialization.
        /// </summary>
        [NonSerialized]
		public  bool bUpdated = false;
        public int DrawOrder = 0;
		
		private string _materialName = "";
		private CUT_MODE _cutMode = CUT_MODE.NO_CUT;
		private GROUP_TYPE _type = GROUP_TYPE.OTHER_GROUP;
		/// <summary>
		/// New groups default to selected, NO_CUT, OTHER_GROUP and an empty material name; the
		/// parameterless constructor leaves name null.
		/// </summary>
		private bool _selected = true;
		// copied information used by the update process
        [VdcModuleCommon.NoSerialize]
		private int _groupIndex = 0;  // group index in model
		
		public MgdPluginGroup() {}
		
		public MgdPluginGroup(string Name, string MaterialName, CUT_MODE CutMode, GROUP_TYPE Type, bool Selected, int GroupIndex)
		{
			_name = Name;
			_materialName = MaterialName;
			_cutMode = CutMode;
			_type = Type;
			_selected = Selected;
			_groupIndex = GroupIndex;
		}
	
		/// <summary>
		/// A member copy is enough here because every field is a string, enum, bool or int, so the
		/// copy shares no mutable state with the source.
		/// </summary>
		public object Clone()
		{
			return this.MemberwiseClone ();
		}
		
		/// <summary>
		/// Example: name Road, material Asphalt, CUT, SURFACE, unselected, index 3 gives "Group
		/// Road (Asphalt , CUT , SURFACE , NOT SELECTED 3)". A null or empty material is left out
		/// together with its separator.
		/// </summary>
		public override string ToString() 
		{
			string s = "Group " + name + " (";
			if (_materialName != string.Empty && _materialName != null )
			{
				s = s + _materialName;
				s = s + " , ";
			}
			s = s + _cutMode.ToString() + " , ";
			s = s + _type.ToString() + " , ";
			s = s + ((!selected)?"NOT SELECTED " : "");
			s = s + groupIndex.ToString();
			s = s + ")";
			return s;
		}
	}
 	
	public delegate string getTranslationDelegate(string s);
	
	public class DcmConfiguration : System.ICloneable 
	{
        public string Filename;
		public string Description;
		public string MainGroup;
		public List<MgdPluginGroup> groups = new List<MgdPluginGroup>();
        public bool SupportsCutMode = true;

		public DcmConfiguration()
		{
		}

		/// <summary>
		/// Each group is cloned into a fresh list sized to the source count, so adding, removing or
		/// editing groups on the copy leaves the original untouched.
		/// </summary>
		public object Clone()
		{
			DcmConfiguration configuration = new NovapointPlugin.DcmConfiguration();
            configuration.Filename = this.Filename;
			configuration.Description = this.Description;
			configuration.MainGroup = this.MainGroup;
            configuration.SupportsCutMode = this.SupportsCutMode;
			configuration.groups = new List<MgdPluginGroup>(this.groups.Count);

			foreach (MgdPluginGroup group in this.groups)
				configuration.groups.Add(group.Clone() as MgdPluginGroup);
			
			return configuration;
		}
	}
}
