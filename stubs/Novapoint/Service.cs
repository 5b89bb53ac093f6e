// Stand-in for the Novapoint DCM API (Vianova.Novapoint.Service): the task tree and polyline vertices
// that the plug-in reads. Novapoint can't be had here; DCM_NDAPI serves a model from an XML file.
using System.Collections.Generic;

namespace Vianova.Novapoint.Service
{
    public class TaskType
    {
        public enum TaskType_Type
        {
            TASK = 0,
            Model = TASK,
            CATEGORY = 1,
            Folder = CATEGORY,
        }

        public string Name;
        public string GUID;
        public TaskType_Type Type;
        public List<TaskType> ChildTaskTypes = new List<TaskType>();
    }

    public class PolylineVertex
    {
        public double X;
        public double Y;
        public double Z;
        public double Bulge;
    }
}
