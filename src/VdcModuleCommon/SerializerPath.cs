/*
 * Carries the state of one serializer traversal: enter and leave flags, a nesting level, and a
 * list of steps that is rendered as a dotted path with array indices. CurrentPath and PathInfo
 * build that text from the step list, StepInfo and ToString use the level to pick the current
 * step, and DPrintf writes debug output indented by that level.
 */
namespace VdcModuleCommon
{
    using System;
    using System.Collections.Generic;

    public class SerializerPath
    {
        public bool bGet = false;
        public object ctx = null;
        public object userdefined;
        public object rooto;
        public bool enter;
        public string key;
        public int ChildNodesCount;
        public bool leave;
        public object value;
        public string TypeName;
        public int level;

        public List<object> path = new List<object>();
        public List<SerializerPathStep> step = new List<SerializerPathStep>();

        /// <summary>
        /// Steps 'a' and 'b' (an array at index 2) give 'a.b[2]'; a step with an empty pathStep
        /// adds no dot but still adds its index.
        /// </summary>
        public string CurrentPath
        {
            get
            {
                string pp = "";
                foreach (SerializerPathStep sn in step)
                {
                    if (pp.Length > 0 && sn.pathStep.Length > 0)
                        pp += ".";
                    pp += sn.pathStep;
                    if (sn.IsArray)
                    {
                        pp += "[" + sn.ArrayIndex.ToString() + "]";
                    }
                }
                return pp;
            }
        }

        /// <summary>
        /// Joins only the first n steps, the same way as CurrentPath; an n larger than step.Count
        /// throws.
        /// </summary>
        public string PathInfo(int n)
        {
            string pp = "";
            for (int i = 0; i < n; i++)
            {
                SerializerPathStep sn = step[i];
                if (pp.Length > 0 && sn.pathStep.Length > 0)
                    pp += ".";
                pp += sn.pathStep;
                if (sn.IsArray)
                {
                    pp += "[" + sn.ArrayIndex.ToString() + "]";
                }
            }
            return pp;
        }

        public string StepInfo(int i)
        {
            // The prefix covers only the steps before i, so step 0 shows an empty path.
            string s = "'step: " + i.ToString() + " <" + PathInfo(i) + ">: " + step[i].pathStep;
            if (step[i].IsArray)
                s += "(array)";
            s += "'";
            return s;
        }

        public string Flags
        {
            get
            {
                string s = "";
                if (enter)
                    s += "enter";
                if (leave)
                {
                    if (s.Length > 0) s += ",";
                    s += "leave";
                }
                return "(" + s + ")";
            }
        }

        public override string ToString()
        {
            // A level of -1 is read as step 0, and any other level must still index an existing
            // step.
            int i = level;
            if (i == -1) i = 0;
            return "CurrentPath = " + CurrentPath + " Flags = " + Flags + " CurrentStep = " + StepInfo(i);
        }


        public void DPrintf(string format, params object[] args)
        {
            int i = level;
            if (i == -1) i = 0;
            // Indents two spaces per level, so level 3 gives six spaces.
            System.Diagnostics.Debug.WriteLine( "".PadRight(i*2) + string.Format(format, args));
        }
    }
}
