/*
 * Walks an object graph by reflection and passes each step to a callback that either writes it out
 * or reads it back; the two callbacks here are XML and indented text. ObjectIO recurses over
 * instance fields (base-class fields first), arrays and lists. Through a shared SerializerPath it
 * tells the callback whether it is entering an element, leaving one or handling a single value.
 * That path also carries the current level, per-level array state, key, value, type name and the
 * callback's context. AsXml keeps a stack of XML nodes in the path: it creates elements and
 * attributes when writing, looks up the matching nodes when reading, and returns false when a node
 * is missing. The public entry points only set up the starting path or source (file name,
 * XmlDocument, string or node) and call ObjectIO at level 0, whose final call at level -1 lets
 * AsXml save to a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Drawing;


namespace VdcModuleCommon
{
    ///	<summary>
    ///	Look class for serializer serialization and deserialization 
    /// </summary>
    public class GenericsSerializer
    {
        /// <summary>
        /// Saves o to fileName xml file. Will generate XmlSerialization exception when XmlSerializer is not capable to serialize
        /// given structures expected types.
        /// </summary>
        /// <param name="fileName">path to file</param>
        /// <param name="o">object to serialize</param>
        /// <returns></returns>
        public static object SaveXml(string fileName, object o)
        {
            object ro = o;
            if (o == null)
                throw new SerializerException("Invalid argument used with SaveXml function call");
            // fileName travels as userdefined; AsXml saves the document to it on the final level
            // -1 call, and the returned value is the XmlDocument kept in path.ctx.
            return ObjectIO(ref ro, AsXml, false, o.GetType(), fileName);
        }
        public static string ToXmlString(object o)
        {
            object ro = o;
            if (o == null)
                throw new SerializerException("Invalid argument used with ToXmlString function call");
            // userdefined is null here, so AsXml builds the document but saves nothing to disk;
            // the top-level ObjectIO call returns path.ctx, which is that document.
            XmlDocument doc = (XmlDocument) ObjectIO(ref ro, AsXml, false, o.GetType(), null);
            MemoryStream ms = new MemoryStream();
            // UTF8Encoding(false) writes no byte order mark, so the returned string does not start
            // with a BOM character.
            XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding(false));
            doc.Save(xtw);
            xtw.Flush();
            return Encoding.UTF8.GetString(ms.ToArray());

        }
  
        public static object FromXmlString(string xml, Type type)
        {
            object ro = null;
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while parsing.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // The document goes in as userdefined; because it is not a string, AsXml uses it
            // directly instead of loading a file, and still requires the root element name to
            // match the type name.
            ObjectIO(ref ro, AsXml, true, type, doc);
            return ro;
        }

    
        public static object SaveXmlNode(XmlNode toNode, object o)
        {
            object ro = o;
            if (o == null)
                throw new SerializerException("Invalid argument used with SaveXmlNode function call");
            // Seeding the path with one node makes AsXml use that node's OwnerDocument and append
            // the root element under toNode; userdefined stays null, so no file is written.
            SerializerPath path = new SerializerPath() { userdefined = null, bGet = false, ctx = null, rooto = o};
            path.path.Add(toNode);
            return ObjectIO(ref ro, AsXml, false, o.GetType(), null, path);
        }

       
        public static object LoadXml(string fileName, Type type, object o = null)
        {
            // When o is supplied, its fields are filled in place; only when o is null does
            // ObjectIO create a new instance of the resolved type.
            ObjectIO(ref o, AsXml, true, type, fileName);
            return o;
        }
        public static object LoadXmlFromXml(XmlDocument doc, Type type, object o = null)
        {
            // ctx is preset and the root element is already on the node stack, so AsXml skips
            // loading and on the first enter only checks that the root name equals the type name.
            SerializerPath path = new SerializerPath() { userdefined = null, bGet = true, ctx = doc, rooto = o};
            path.path.Add(doc.DocumentElement);
            ObjectIO(ref o, AsXml, true, type, null, path);
            return o;
        }

        public static object LoadXmlNode(XmlNode fromNode, Type type, object o = null)
        {
            // fromNode itself must carry the type's name, because the first enter compares the
            // single node on the stack with the demangled type name.
            SerializerPath path = new SerializerPath() { userdefined = null, bGet = true, ctx = null, rooto = o };
            path.path.Add(fromNode);
            ObjectIO(ref o, AsXml, true, type, null, path);
            return o;
        }
        public static bool TryToLoadXml(string fileName, Type type, ref object o, ref string error)
        {
            try
            {
                ObjectIO(ref o, AsXml, true, type, fileName);
                // A load that succeeds but yields an object whose runtime type differs from the
                // requested one is still reported as a failure.
                if (o.GetType() != type)
                {
                    error = "File '" + fileName + "' does not matches to '" + type.Name + "' file format specification";
                    return false;
                }
            }
            catch (Exception e)
            {
                // Every exception becomes a message and false; o may already point at a partially
                // filled instance, because ObjectIO assigns it through ref before walking its
                // fields.
                error = e.Message;
                return false;
            }
            return true;
        }

        public static void Print(object o)
        {
            object ro = o;
            // userdefined defaults to null, which makes AsText print to the console.
            ObjectIO(ref ro, AsText, false, o.GetType());
        }
        public static string SPrint(object o)
        {
            object ro = o;
            // A non-null userdefined switches AsText from console output to appending onto
            // path.userdefined, so the finished text is read back from the path afterwards.
            SerializerPath path = new SerializerPath() { userdefined = "", bGet = false, rooto = ro };
            ObjectIO(ref ro, AsText, false, o.GetType(), "", path);
            return (string)path.userdefined;
        }

        /// <summary>
        /// Static switch that turns on the trace calls in ObjectIO and AsXml for every caller at
        /// once.
        /// </summary>
        public static bool g_bDebugObjectIO = false;


        // this is to just test xml serializer for what things are checked
        public static void SaveXml2(string file, object o)
        {
            // Uses the framework XmlSerializer instead of ObjectIO; the empty prefix/namespace
            // pair keeps the default xsi and xsd declarations off the root element.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            XmlSerializer x = new XmlSerializer(o.GetType());
            using (TextWriter fs = new StreamWriter(file))
            {
                x.Serialize(fs, o, ns);
                fs.Flush();
            }
        }

        public static object LoadXml2(string fileName, Type type)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            // Reads with the framework XmlSerializer, so the file must follow that serializer's
            // layout rather than the element-and-attribute layout ObjectIO produces.
            XmlSerializer x = new XmlSerializer(type);
            using (TextReader r = new StreamReader(fileName))
            {
                return x.Deserialize(r);
            }
        }

      
        public static bool AsText(SerializerPath path)
        {
            // Text callback: when path.userdefined is null it prints to the console, otherwise it
            // appends to that string. Indentation is two spaces per level, e.g. level 3 gives six
            // spaces; the final call at level -1 gets no padding.
            string pads = "";
            string result = (string)path.userdefined;

            if (path.level >= 0)
                pads = "".PadRight((path.level) * 2);

            // An enter opens a block named by the key, e.g. "Settings = {".
            if (path.enter)
            {
                if (result == null)
                    Console.WriteLine(pads + path.key + " = {");
                else
                    path.userdefined += pads + path.key + " = {\n";
                return true;
            }
            if (path.leave)
            {
                // The level -1 call that ObjectIO makes after the top-level leave adds no closing
                // brace.
                if (path.level >= 0)
                {
                    if (result == null)
                        Console.WriteLine(pads + "}\n");
                    else
                        path.userdefined += pads + "}\n";
                }
                return true;
            }
            if (result == null)
                Console.Write(pads);
            else
                path.userdefined += pads;
            // Array elements are printed as bare values without a key.
            if (!path.step[path.level].IsArray)
            {
                if (result == null)
                    Console.Write(path.key + " : ");
                else
                    path.userdefined += path.key + " : ";
            }
            if (result == null)
                Console.WriteLine(path.value.ToString() + ",");
            else
                path.userdefined += path.value.ToString() +  ",\n";
            return true;
        }

        /// <summary>
        /// Calls to DPrintf are removed, arguments included, from builds without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DPrintf(string format, params object[] args)
        {
            System.Diagnostics.Debug.WriteLine(String.Format(format, args));
        }

  
       
        public static bool AsXml(SerializerPath path)
        {
            // XML callback. On the first call it fixes the document in path.ctx: either the owner
            // of a single node already on the stack, or a new document, which on reads is loaded
            // from a file name or taken from a passed XmlDocument. Afterwards path.path is used as
            // a stack of the XML nodes matching the current nesting.
            XmlDocument doc;
            XmlNode node;
            string key;
            XmlAttribute textAttribute;
            if (path.ctx == null)
            {
                // SaveXmlNode and LoadXmlNode seed exactly one node, so the work happens inside
                // that node's document.
                if (path.path.Count == 1 && path.path[0] != null)
                {
                    path.ctx = doc = ((XmlNode)path.path[0]).OwnerDocument;
                }
                else
                {
                    path.ctx = doc = new XmlDocument();
                    if (path.bGet)
                    {
						if (path.userdefined is string) { 
							doc.XmlResolver = null;
							doc.Load((string)path.userdefined);
						} else {
							doc = (XmlDocument) path.userdefined;
						}
                        // The root element must equal the key, which is the demangled root type
                        // name; e.g. loading type Settings requires a <Settings> root.
                        if (doc.DocumentElement.Name != path.key) {
                            throw new Exception("Trying to load structure '" + doc.DocumentElement.Name + 
                                                "' as '" + path.key + "' - probably file format changed in incompatible manner");
						}
                        // The root is pushed here, so the enter for the root object finds a stack
                        // of one.
                        path.path.Add(doc.DocumentElement);
                    }
                }
            }

            doc = (XmlDocument)path.ctx;
            // First enter while reading the root: the root node is already on the stack, so only
            // its name is checked and nothing is pushed a second time.
            if (path.bGet && path.level == 0 && path.enter && path.path.Count == 1)
            {
                XmlNode xmln = (XmlNode)path.path[0];
                if (xmln.Name != path.key)
                    throw new Exception("Trying to load structure '" + doc.DocumentElement.Name + 
                                        "' as '" + path.key + "' - probably file format changed in incompatible manner");
                return true;
            }

            key = path.key;
            if (g_bDebugObjectIO)
                path.DPrintf("XML({0}): {1}: {2}", path.path.Count, path.Flags, key);
            if (path.enter)
            {
                if (!path.bGet)
                {
                    // Writing an enter creates an element named by the key (a type name or a field
                    // name) under the top of the stack and pushes it, so later attributes and
                    // children land inside it.
                    node = doc.CreateElement(key);
                    if (path.path.Count != 0)
                    {
                        ((XmlNode)path.path[path.path.Count - 1]).AppendChild(node);
                    }
                    else
                    {
                        doc.AppendChild(node);
                    }
                    path.path.Add(node);
                }
                else
                {
                    // Reading inside an array, the element is picked by position; otherwise it is
                    // the first child element whose name equals the key.
                    if (path.step[path.level].IsArray)
                    {
                        if (g_bDebugObjectIO)
                            path.DPrintf("XML({0}): Threating as array", path.path.Count);
                        node = (XmlNode)path.path[path.path.Count - 1];
                        node = node.ChildNodes[path.step[path.level].ArrayIndex];
                        if (node == null) return false;
                        path.path.Add(node);
                        // ChildNodesCount later sets the array size and list constructor argument
                        // in ObjectIO, TypeName lets ObjectIO resolve a derived type, and value
                        // supplies the text for object-typed members.
                        path.ChildNodesCount = node.ChildNodes.Count;
                        if (g_bDebugObjectIO)
                            path.DPrintf("XML({0}): Child node count: {1}", path.path.Count, path.ChildNodesCount);
                        path.TypeName = node.Name;
                        path.value = node.InnerText;
                    }
                    else
                    {
                        if (g_bDebugObjectIO)
                            path.DPrintf("XML({0}): Threating as subnode", path.path.Count);
                        node = ((XmlNode) path.path[path.path.Count - 1])[key];
                        if (node == null) return false;
                        path.path.Add(node);
                        path.ChildNodesCount = node.ChildNodes.Count;
                        if (g_bDebugObjectIO)
                            path.DPrintf("XML({0}): Child node count: {1}", path.path.Count, path.ChildNodesCount);
                        path.TypeName = node.Name;
                        path.value = node.InnerText;
                    }
                }
                return true;
            }
            if (path.leave)
            {
                // Every leave pops one node, keeping the stack in step with the enters.
                if (path.path.Count != 0)
                    path.path.RemoveAt(path.path.Count - 1);
                // Level -1 marks the extra call ObjectIO makes after the top-level leave.
                if (path.level == -1)
                {
                    if (!path.bGet)
                    {
                        if (path.userdefined != null)
                        {
                            // Only a string userdefined reaches this point in practice (SaveXml);
                            // ToXmlString and SaveXmlNode leave it null and nothing is saved.
                            doc.Save((string)path.userdefined);
                        }
                    }
                }
                return true;
            }

            // Neither enter nor leave: a single simple value belonging to the element on top of
            // the stack.
            node = (XmlNode)path.path[path.path.Count - 1];
            if (!path.bGet)
            {
                if (path.step[path.level].IsArray)
                {
                    // An array element is written as a child element named by TypeName, e.g.
                    // <int>5</int> for an int[] field.
                    node = doc.CreateElement(path.TypeName);
                    node.InnerText = path.value.ToString();
                    ((XmlNode)path.path[path.path.Count - 1]).AppendChild(node);
                }
                else
                {
                    // A scalar field becomes an attribute on the current element, e.g. field Count
                    // = 5 gives Count="5".
                    textAttribute = doc.CreateAttribute(path.key);
                    textAttribute.InnerText = path.value.ToString();
					if (g_bDebugObjectIO) 
						path.DPrintf("create attribute with key = '{0}', value = '{1}'", path.key, path.value);
					node.Attributes.Append(textAttribute);
                }
            }
            else
            {
                node = (XmlNode)path.path[path.path.Count - 1];
                if (path.step[path.level].IsArray)
                {
                    if (g_bDebugObjectIO)
                        path.DPrintf("get array index '{0}'", path.step[path.level].ArrayIndex);
                    // Reads the array element at the step's index; an index past the children
                    // returns false.
                    node = node.ChildNodes[path.step[path.level].ArrayIndex];
                    if (node == null) return false;
                    path.value = node.InnerText;
                    return true;
                }
                // Simple-typed array steps read the text of a child element named by the key.
                if (path.step[path.level].IsSimpleDataType)
                {
                    node = ((XmlNode)path.path[path.path.Count - 1])[path.key];
                    if (g_bDebugObjectIO)
                        path.DPrintf("get xml node '{0}'", path.key);
                }
                if (node == null) return false;
                if (path.step[path.level].IsSimpleDataType)
                {
                    path.value = node.InnerText;
                    if (g_bDebugObjectIO)
                        path.DPrintf("xml node value '{0}'", path.value);
                    
                }
                else
                {
                    // Otherwise the value comes from an attribute. A missing attribute returns
                    // false; ObjectIO ignores that for simple values, and path.value keeps the
                    // empty string set before the call.
                    if (node.Attributes == null) return false;
                    if (node.Attributes.GetNamedItem(path.key) == null) return false;
                    path.value = node.Attributes[path.key].Value;
                    if (g_bDebugObjectIO)
                        path.DPrintf("xml node value '{0}' using key '{1}'", path.value, path.key);
                }
            }
            return true;
        }

        /// <summary>
        /// Determines if specified type is basic data type ( int, bool, double, enum, string, etc )
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsSimpleDataType(Type type)
        {
            // These types are written as one value (attribute or element text) instead of a nested
            // element; Color is in the list because ObjectIO turns it into a hex string first.
            if (type == typeof(bool) ||
                type == typeof(double) ||
                type == typeof(int) ||
                type.IsEnum ||
                type == typeof(string) ||
                type == typeof (float) ||
                type == typeof (long) ||
                type == typeof (short) ||
                type == typeof (Color))                // special data types
                return true;
            return false;
        }

        #region xml generic generation/parsing

        private static string KeyDemangle(string key)
        {
            // Backticks become underscores ("List`1" gives "List_1"). A name containing '>' is cut
            // to the text between the first character and '>', e.g. the backing field
            // "<Name>k__BackingField" gives "Name".
            key = key.Replace("`", "_");
            int ng = key.IndexOf('>');
            if (ng != -1)
                key = key.Substring(1, ng - 1);
            return key;
        }

        public static Color HexToColor(string hexColor)
        {
            //Remove # if present
            if (hexColor.IndexOf('#') != -1)
                hexColor = hexColor.Replace("#", "");

            // All channels start at 0, so any string that is not exactly 8 hex digits after
            // removing '#' (e.g. the 6-digit "FF0000") gives Color.FromArgb(0, 0, 0, 0).
            int red = 0;
            int green = 0;
            int blue = 0;
            int alpha = 0;

            // Digits are read as AARRGGBB, e.g. "#80FF0000" gives A=128, R=255, G=0, B=0; non-hex
            // characters make int.Parse throw FormatException.
            if (hexColor.Length == 8)
            {
                alpha = int.Parse(hexColor.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                red = int.Parse(hexColor.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                green = int.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                blue = int.Parse(hexColor.Substring(6, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return Color.FromArgb(alpha, red, green, blue);
        }

        
        #endregion

        
        /// <summary>
        /// Callback contract: ObjectIO sets path.enter or path.leave, or neither for a single
        /// value. A false return on enter means the element does not exist, so the caller drops the
        /// object, skips an array field, or throws for a nested field.
        /// </summary>
        public delegate bool FuncSerializer(SerializerPath path);

       
        public static object GetDefault(Type t)
        {
            // Closes GetDefault<T> over the runtime type and invokes it, giving a boxed zero for
            // value types and null for reference types.
            Func<object> getDefaultReflectionMethod = GetDefault<object>;
            return getDefaultReflectionMethod.Method.GetGenericMethodDefinition().MakeGenericMethod(t).Invoke(null, null);
        }

        private static T GetDefault<T>()
        {
            return default(T);
        }

        /// <summary>
        /// Performs simple type conversion - and provides special handling for basic types.
        /// Previously all primitive type was loaded using XmlReader, then type was converted using
        /// standard library conversion function. The problem is that now we have multiple data sources
        /// as user may choose what serialization method he wants to use, and we need to perform safe
        /// conversion without using XmlReader class functions.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static System.Object ConvertPrimitive(System.Object value, Type type)
        {
            // value must be a string or null, because of this cast; strings are returned
            // unchanged.
            string sVal = (string)value;

            if (type == typeof(string))
                return value;

            // Empty or null text yields the type's default, e.g. "" for int gives 0.
            if (string.IsNullOrEmpty(sVal))
                return GetDefault(type); 
            try
            {
                return Convert.ChangeType(sVal, type);
            }
            catch
            {
                // Text that does not convert, such as "abc" for int, also falls back to the
                // default instead of throwing.
                return GetDefault (type);
            }
        }


        ///	<summary>
        ///	Dump arbitary type object to specified serializer - which specifies serialization type.
        ///	Instance.ToString() might be convienient but I didn't wanted to limit it to 
        ///	ToString() file format - we'll see later on if it was good idea as it required simple
        ///  helper parameter which allows us to control path during serialization.
        /// </summary>
        public static System.Object ObjectIO(
            ref System.Object      o,                                   // object to serialize - for output we still might use it's type, null is expeceted
			FuncSerializer       serializer,                                   // callback function to write data serialized
			bool                 bGet,                                        // true when read from != false when write to
			Type                 type,                                        // type of o
			System.Object          userdefined = null,        // general purpose parameter, allowing to transfer user data to serializer callback
			System.Object          patho = null,              // SerializerPath object, of null to reset path and specify new one
			int                      level = 0)                                      // level - used internally for recursive structures
        {
            // Recursive walker that drives the serializer callback. One SerializerPath is shared
            // through the whole recursion, and its level and step entries are set before each
            // callback call. On reads o is filled through ref. At level 0 it returns path.ctx,
            // which is the XmlDocument for AsXml, and null at all other levels.
            SerializerPath path;
			SerializerPathStep step;
            bool  bEntered = false, bNoPointer = false;
            
            path = (SerializerPath)patho;
            if (path == null) {
                path = new SerializerPath() { userdefined = userdefined, bGet = bGet, rooto = o};
            } else if (path.rooto == o && o != null && level != 0)
            {
                return null; // Detected recursion - back up!
            }

            path.level = level;
            // Basic check if we go too deep or there is issue with out nesting simple counter
            while (level + 4 > path.step.Count)
                path.step.Add(new SerializerPathStep() { IsArray = false, ArrayIndex = 0, IsSimpleDataType = false });
            // Thirty levels is the hard limit; deeper graphs (self-referencing or tree-like types)
            // throw with the current path and type.
            if (level > 30)
            {
                throw new SerializerException("Serializer: When trying to serialize data it looks like we are going too deep into it's structures. Potential cause could be that data type reflects itself or have some sort of tree-like structure, which is difficult to serialize - please use [XmlIgnore] tag to disable serialization of given data type.\nPath: " + path.CurrentPath + " Type: " + type.ToString());

            }
            // A null field is skipped when writing, so it leaves no element or attribute, and
            // reading that data later leaves the field as it was.
            if (!bGet &&
                o == null)
            {
                if (g_bDebugObjectIO)
                    Debug.WriteLine("- When serializing - object pointer should be valid: " + type.ToString() + "::" + path.key + " == null");
                return null;
            }

            // Lets work ...
            bNoPointer = false;
            if (!bGet &&
                o != null)
            {
                // When writing, the runtime type replaces the declared one, so derived objects
                // stored in base-typed fields are walked with their own fields.
                type = o.GetType();
                path.step[path.level].IsSimpleDataType = IsSimpleDataType(type);
                path.TypeName = type.Name;
            }
            // A member declared as object is entered like a complex element even if its value is
            // simple, so its text comes from the element found on enter.
            if (type == typeof (object) && bGet)
                bNoPointer = true;
            if (type == typeof(ValueType))
            {
                type = o.GetType();
            }
            // Complex types open an element named by their demangled type name; a false return on
            // read means the element is absent and o becomes null.
            if (!IsSimpleDataType(type) || bNoPointer)
            {
                path.enter = true;
                path.key = KeyDemangle(type.Name);
                if (serializer(path) == false)
                {
                    path.enter = false;
                    o = null;
                    return null;
                }
                path.enter = false;
            }

            // When we are reading and we're deserializing derrived object from base type - we need
            // to somehow resolve this type from current nesting namespace - default 
            // GetType() method does give only partial name - system Type.GetType() function 
            // can not resolve it via current namespace.
           if (bGet && o == null)
           {
               // Reading into a null reference: path.TypeName holds the element name found on
               // enter, and a type with that name in the declared type's namespace (searched in
               // every loaded assembly when Type.GetType fails) is instantiated instead, so
               // derived types round-trip.
               Type tm = Type.GetType(type.Namespace + "." + path.TypeName);
               if (tm == null)
               {
                   Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                   foreach (Assembly assembly in assemblies)
                   {
                       tm = assembly.GetType(type.Namespace + "." + path.TypeName);
                       if (tm != null)
                       {
                           break;
                       }
                   }
               }
               if (tm != null && type != tm)
               {
                   type = tm;
               }
           }


            
            if (level == 0)
            {
                if (g_bDebugObjectIO)
                    path.DPrintf("--------------- {0} --------------------", bGet ? "Deserializing" : "Serializing");
            }
            if (g_bDebugObjectIO)
                path.DPrintf("{0}", type);
            /*	Special data type to simple convertion	*/
            if (type == typeof(Color))
            {

                string sValue = null;
                Object result = null;
                if (!bGet)
                {
                    Color co = (Color)o;
                    // Color is stored as eight lowercase hex digits in ARGB order, e.g. A=255,
                    // R=16, G=32, B=48 gives "ff102030", and goes through the string path at the
                    // same level.
                    sValue = String.Format("{0:x2}{1:x2}{2:x2}{3:x2}", co.A, co.R, co.G, co.B);
                    result = sValue;
                }
                ObjectIO(ref result, serializer, bGet, typeof(string), userdefined, patho, level);
                if (bGet)
                {
                    // On read the string comes back through result and is parsed by HexToColor.
                    o = HexToColor((string)result);
                }
                if (g_bDebugObjectIO)
                    path.DPrintf("Type: '{0}' Value: '{1}'", type, (string)result);
                return null;
            }
            /* Simple data IO type */
            if ((IsSimpleDataType(type)))
            {
                // A null string is treated as empty so the callback always receives a value.
                if (type == typeof(string) && o == null) { 
                    o = "";
                }
                // Object-typed members skip the value call, because their text was already
                // captured on enter.
                if (!bNoPointer)
                {
                    if (!bGet) 
                        path.value = o;
                    else
                        path.value = "";
                    serializer(path);
                }
                // On read o receives the raw string from the callback; the caller converts it to
                // the field type.
                if (bGet)
                    o = path.value;
                if (g_bDebugObjectIO)
                    path.DPrintf("Type: '{0}' Value: '{1}'", type, path.value);
                // An object-typed member still has its element open, so it jumps to the shared
                // leave at EndComplexType.
                if (bNoPointer) goto EndComplexType;
                return null;
            }

            // untested, probably needed for .net 1.1 and it's listed as bug
            if (bGet && o == null)
            {
                try
                {
                    // Deserialized types need a parameterless constructor; without one, the
                    // MissingMethodException is turned into a SerializerException naming the path.
                    o = Activator.CreateInstance(type);
                }
                catch (MissingMethodException e)
                {
                    e.ToString();
                    throw new SerializerException(
                        String.Format("Internal error: Data type '{0}' needs to declare it's own empty constructor (Member is located at path '{1}')",
                                      type.ToString(), path.CurrentPath));
                }
            }

            // Resets the step for level + 1 so array flags and the path segment left over from an
            // earlier sibling do not leak into this object.
            step = path.step[level + 1]; // array helper for level+1, because often derrived type is
            // array or simple data type
            // reinitalize defaults
            step.IsArray = false;
            step.IsSimpleDataType = false;
			step.pathStep = "";

            /* non simple data IO type - nest */
            path.level = ++level;
            // Fields come from the runtime type, public and non-public, including inherited ones
            // that reflection reports for instance fields.
            System.Reflection.FieldInfo[] fields = o.GetType().GetFields( 
                                                        System.Reflection.BindingFlags.NonPublic | 
                                                        System.Reflection.BindingFlags.Instance |
                                                        System.Reflection.BindingFlags.Public);
            // Array.Sort is not stable, so each field's reflection position is recorded to keep
            // that order within one declaring type.
            var originalOrder = new Dictionary<FieldInfo, int>();
            for (int i = 0; i < fields.Length; i++) originalOrder.Add(fields[i], i);

            // Fields of a base class sort before those of a class derived from it, e.g. for B : A,
            // A's fields come first.
            Array.Sort(fields, (FieldInfo first, FieldInfo second) => {
                if (first.DeclaringType == second.DeclaringType)
                {
                    return originalOrder[first].CompareTo(originalOrder[second]);

                }
                else if (first.DeclaringType.IsSubclassOf(second.DeclaringType))
                    return 1;
                return -1;
            }
            );

            foreach (FieldInfo info in fields)
            {
                string sTypeName;

                string key = KeyDemangle(info.Name);
                path.key = key;

                /* Ignorability & blacklisting */
                object value = null;
                type = info.FieldType;
                sTypeName = type.ToString();
                // Timers, pointers, plain WinForms controls and component containers are skipped
                // by type name.
                if (sTypeName.IndexOf(".Timer") != -1 ||
                    sTypeName.IndexOf("System.Void*") != -1 ||
                    sTypeName == "System.Windows.Forms.Control" ||
                    sTypeName.IndexOf("System.ComponentModel.IContainer") != -1)
                {
                    if (g_bDebugObjectIO)
                        path.DPrintf("Field '{0}' type is ignored.", key);
                } else if (info.Name.IndexOf("parent", StringComparison.InvariantCultureIgnoreCase) != -1)
				{
					// Any field whose name contains "parent" in any case is skipped, which stops
					// walks back up a tree.
					if (g_bDebugObjectIO)
						path.DPrintf("Field '{0}' name includes 'parent' - ignored.", key);
				} else if (type.BaseType == typeof(MulticastDelegate))
                {
                    if (g_bDebugObjectIO)
                        path.DPrintf("Field '{0}' type is delegate - ignored.", key);
                }
                else
                {
                    // Fields marked NonSerialized, NoSerialize or XmlIgnore are skipped; XmlIgnore
                    // is matched by type name.
                    bool bNosave = false;

                    // Some bug in .net framework XmlSerializer, XmlIgnore does not work very well
                    // but well - we'll serialize with the serailizer we want :)
                    object[] attrs = info.GetCustomAttributes(true);
                    foreach (object attr in attrs)
                    {
                        if (attr.GetType() == typeof(NonSerializedAttribute) ||
                            attr.GetType() == typeof(NoSerializeAttribute) ||
                            attr.GetType().ToString() == "System.Xml.Serialization.XmlIgnoreAttribute")
                        {
                            bNosave = true;
                            break;
                        }
                    }
                    if (bNosave)
                    {
                        if (g_bDebugObjectIO)
                            path.DPrintf("Field '{0}' serialization is blacklisted by [NoSerialize] attribute.", key);
                    }
                    else
                    {
                        /////////////////////////////////////////////////////////////////////////////////////////
                        // serialize non ignorable data

                        value = info.GetValue(o);

                        /* convert enumerated value (which is integer) into string (allowing user refactoring and making config
                         * files readable */
                        if (value != null && type.IsEnum)
                        {
                            // Enums are written by name so files stay readable; a value with no
                            // single defined name, such as a combination of flags, stays as the
                            // enum value.
                            var x = Enum.GetName(type, value);
                            if (x != null)
                                value = x;
                        }

                        // This field's step lives at level + 1, the level its nested call will run
                        // at.
                        step = path.step[level + 1];
                        step.IsArray = info.FieldType.IsArray;
                        step.IsSimpleDataType = false;
                        step.ArrayIndex = 0;
                        step.pathStep = key;
                        // Arrays, any IList<T> implementation and List<T> all take the
                        // element-by-index path below.
                        foreach (Type iface in type.GetInterfaces())
                        {
                            if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IList<>))
                            {
                                step.IsArray = true;
                                break;
                            }
                        }
                        if (type.IsGenericType &&
                            type.GetGenericTypeDefinition() == typeof(List<>))
                            step.IsArray = true;

                        // structure to serialize is array, in this case we have recursive call to
                        // object io with various array indexes
                        if (step.IsArray)
                        {
                            step.IsArray = true;
                            path.enter = true;
                            // The field opens an element named by the field key; when reading and
                            // it is missing, the field is left untouched.
                            bEntered = serializer(path);
                            path.enter = false;
                            IList iList = value as IList;
                            if (bEntered == false)
                                continue;
                            // A null array or list on read is created with the child count as
                            // constructor argument: the length for arrays, the capacity for
                            // List<T>.
                            if (value == null)
                            {
                                // we need to instantiate new array element
                                value = Activator.CreateInstance(type, path.ChildNodesCount);
                                iList = value as IList;
                                info.SetValue(o, value);
                            } 
                            // Fixed-size collections (arrays) are filled by index; others are
                            // cleared and filled by Add, so reading replaces earlier contents.
                            var appendNew = !iList.IsFixedSize;
                            if (type.IsGenericType)
                            {
                                type = type.GetGenericArguments()[0];
                            }
                            else
                            {
                                if (type.GetElementType() == null)
                                    throw new SerializerException("Internal error - Unsupported data type is being serialized / deserialized");
                                type = type.GetElementType();
                            }

                            // A field whose value is not an IList is skipped after its element was
                            // entered.
                            if (iList == null)
                                continue;
                            if (bGet && appendNew)
                                iList.Clear();

                            /* pefrorm data type check */
                            if (IsSimpleDataType(type))
                            {
                                // Simple element types get short names for the written child
                                // elements, e.g. <bool>, <double>, <int>; other types use
                                // Type.Name.
                                step.IsSimpleDataType = true;
                                path.TypeName = type.Name;
                                if (type == typeof(bool))
                                    path.TypeName = "bool";
                                if (type == typeof(double))
                                    path.TypeName = "double";
                                if (type == typeof(int))
                                    path.TypeName = "int";
                            }

                            // go through all indexes of specified array
                            int size;
                            // Reading uses the child count from the field's element, writing uses
                            // the collection's own count.
                            if (bGet) 
                                size = path.ChildNodesCount;
                            else
                                size = iList.Count;
                            if (g_bDebugObjectIO)
                                path.DPrintf("{0,-20}  {1}[{2}]", type.Name, key, size);

                            for (int i = 0; i < size; i++)
                            {
                                step.ArrayIndex = i;
                                System.Object element = null;
                                if (!bGet) 
                                    element = iList[i];
                                {
                                    // Each element is walked one level deeper, with the step's
                                    // index selecting the matching child node; path.level is
                                    // restored because the nested call changes it.
                                    ObjectIO(ref element, serializer, bGet, type, null, path, level + 1);
                                    path.level = level;
                                }
                                if (bGet)
                                {
                                    // damn, .net 1.1 is still not completely save breaking bug by bug :(
                                    if (step.IsSimpleDataType)
                                        element = type.IsEnum ? Enum.Parse(type, (string)element, true) : Convert.ChangeType(element, type);
                                    // Simple elements arrive as strings and are converted here,
                                    // enums by case-insensitive name.
                                    if (appendNew == false)
                                        iList[i] = element;
                                    else
                                        iList.Add(element);
                                }
                            }

                            // leaving array deserialization
                            path.leave = true;
                            // Closes the array element opened on enter.
                            serializer(path);
                            path.leave = false;
                            continue;
                        }
                        else
                        {
                            if (g_bDebugObjectIO)
                                path.DPrintf("{0,-20}  {1}", type.Name, key);
                            if (IsSimpleDataType(type) == false)
                            {
                                // A complex field is nested twice: an element named by the field,
                                // and inside it an element named by the value's type, e.g.
                                // <Position><Point …/></Position>.
                                path.level = ++level;
                                step = path.step[level + 1];
                                step.IsArray = false;
                                step.IsSimpleDataType = false;
								step.pathStep = key;
                                path.enter = true;
                                // When reading, a missing element for a complex field is an error,
                                // not a skip.
                                if (serializer(path) == false)
                                    throw new SerializerException(
                                        String.Format("Could not deserialize run-time object '{0}' from internal path '{1}', element '{2}' - does not exists",
                                                      type.ToString(),
                                                      path.CurrentPath,
                                                      type.Name));
                                path.enter = false;
                            }

                            // Simple fields stay at the current element and become an attribute;
                            // complex ones recurse into the field element just entered.
                            ObjectIO(ref value, serializer, bGet, type, null, path, level + 1);
                            path.level = level; // back to orig level of recursion
                            if (IsSimpleDataType(type) == false)
                            {
                                // Undoes the extra level opened for the complex field and closes
                                // its element.
                                path.step[path.level].pathStep = "";
                                path.level = --level; // back to orig level of recursion
                                path.leave = true;
                                bEntered = serializer(path);
                                path.leave = false;
                            }
                            /////////////////////////////////////////////////////////////////////////////////////////
                            // set value to set
                            if (bGet)
                            {
                                // Special handing to enumerated things - we serialized enumerated value as string, which shows in
                                // xml as actual enumerator and not number, so lets convert it to it's proper type
                                // before assingning to object structure member field info object
                                if (type.IsEnum)
                                {
                                    // Enum fields are stored by name and parsed back
                                    // case-insensitively.
                                    Object m = Enum.Parse(type, (string)path.value, true);
                                    info.SetValue(o, m);
                                }
                                else if ((type) == typeof(float))
                                {
                                    // Comma decimal separators are turned into points and parsed
                                    // with the invariant culture, e.g. "1,5" gives 1.5; text that
                                    // fails to parse leaves the field as it was.
                                    string nor = (string)path.value;
                                    nor = nor.Replace(",", ".");
                                    float va;
                                    if (Single.TryParse(nor, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out va))
                                        info.SetValue(o, va);
                                }
                                 else if ((type) == typeof(double))
                                {
                                    string nor = (string)path.value;
                                    nor = nor.Replace(",", ".");
                                    double va;
                                    if (Double.TryParse(nor, System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out va))
                                        info.SetValue(o, va);
                                }
                                else if (IsSimpleDataType(type) &&
                                         type != typeof(Color))     // we added special handler for basic types
                                {
									// An empty value for a bool, which is what a missing attribute
									// yields, leaves the field unchanged; other simple types go
									// through ConvertPrimitive, where empty text gives the
									// default.
									if (!(type == typeof(bool) && (string) path.value == ""))
										info.SetValue(o, ConvertPrimitive(path.value, type));
                                }
                                else
                                    info.SetValue(o, value);
                            }
                        }
                    }
                }
            }

			// Drops the path segment and returns to the level this call started at.
			path.step[path.level].pathStep = "";
            path.level = --level; // back to orig level of recursion

        EndComplexType:

            path.leave = true;
            // Closes the element opened for this object, keyed by its runtime type name.
            path.key = o.GetType().Name;
            serializer(path);

            // Only the outermost call sends the extra level -1 call that signals the end, which
            // AsXml uses to save to a file.
            if (level == 0)
            {
                path.level = -1;
                path.key = "";
                serializer(path); // if we are on top - asset complete serialization
            }
            path.leave = false;
            // Only the outermost call returns the callback context, so SaveXml and ToXmlString get
            // the document.
            return level ==0 ? path.ctx : null;
        }


    }
}
