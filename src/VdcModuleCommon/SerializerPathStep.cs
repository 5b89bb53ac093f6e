namespace VdcModuleCommon
{ 
    ///	<summary>
    ///	Simple path type storing walking path information and allowing data type user for object tree
    ///	traversal - allowing us to keep data serialization functions clean, separated and simple. :)
    /// </summary>
    public class SerializerPathStep
    {
        public bool IsArray;
        public bool IsSimpleDataType;
        public int ArrayIndex;
		public string pathStep = "";
    };
}
