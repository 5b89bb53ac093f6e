using System;

namespace VdcModuleCommon
{
    /// <summary>
    /// Error raised by GenericsSerializer when data can not be serialized or deserialized.
    /// </summary>
    public class SerializerException : Exception
    {
        public SerializerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Marks a field that GenericsSerializer leaves out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NoSerializeAttribute : Attribute
    {
    }
}
