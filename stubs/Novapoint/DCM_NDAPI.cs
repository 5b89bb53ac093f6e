// Stand-in for Novapoint DCM's NDAPI: it serves the model in the XML file that the environment
// variable NOVAPOINT_MODEL names (stubs/sample-model.xml is one). Without that file it answers as
// Novapoint does when it isn't running. The first two attributes of a feature are its id and the
// name of its feature type; the attribute elements of the file follow.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Vianova.Novapoint.Service;
using Vianova.Novapoint.Service.Geometry;
using FeatureInfo = Vianova.Novapoint.Service.Commands.GetFeatureCommandResult.FeatureInfo;

namespace Vianova.Novapoint.NDAPI
{
    public class DCM_NDAPI
    {
        [Flags]
        public enum TaskCategories
        {
            Admin = 1,
            File = 2,
            Geometry = 4,
            DECITION_CONTROLS = 8,
        }

        public static readonly DCM_NDAPI Instance = new DCM_NDAPI();

        private static XmlElement LoadModel()
        {
            var file = Environment.GetEnvironmentVariable("NOVAPOINT_MODEL");
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                return null;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(file);
            return doc.DocumentElement;
        }

        public int GetNpBinder(out string modelName, out string binderName)
        {
            var model = LoadModel();
            modelName = model == null ? string.Empty : model.GetAttribute("name");
            binderName = model == null ? string.Empty : model.GetAttribute("binder");
            return model == null ? -1 : 1;
        }

        public int GetTasks(TaskCategories categories, out TaskType rootTask, bool refresh)
        {
            var model = LoadModel();
            rootTask = model == null ? null : ReadTask(model);
            return model == null ? -1 : 1;
        }

        public int GetTaskResultFeatureIdsAndGeometryTypes(string taskGUID, ref List<KeyValuePair<string, List<int>>> featureIds, string selection)
        {
            var features = ReadFeatures(taskGUID);
            if (features == null)
                return -1;
            foreach (var f in features)
                featureIds.Add(new KeyValuePair<string, List<int>>(f.Attributes[0].Value, GeometryTypes(f.Geom).ToList()));
            return 0;
        }

        public int GetFeatureWithRenderInfo(object session, string taskGUID, string featureId, bool withGeometry, bool withAttributes, bool withAnnotation,
            ref List<KeyValuePair<string, string>> attributes, ref List<List<KeyValuePair<string, string>>> renderInfos, ref Geometry annotation)
        {
            var features = ReadFeatures(taskGUID);
            var feature = features == null ? null : features.Find(f => f.Attributes[0].Value == featureId);
            if (feature == null)
                return -1;
            attributes = feature.Attributes;
            renderInfos = feature.RenderInfos;
            return 0;
        }

        public int GetAllFeatureWithRenderInfo(string taskGUID, bool withGeometry, bool withAttributes, bool withRenderInfo, ref List<FeatureInfo> features)
        {
            var read = ReadFeatures(taskGUID);
            if (read == null)
                return -1;
            features.AddRange(read);
            return 0;
        }

        private static TaskType ReadTask(XmlElement e)
        {
            var task = new TaskType();
            task.Name = e.GetAttribute("name");
            task.GUID = e.GetAttribute("guid");
            task.Type = e.Name == "folder" ? TaskType.TaskType_Type.Folder : TaskType.TaskType_Type.Model;
            foreach (var child in Children(e).Where(c => c.Name == "folder" || c.Name == "task"))
                task.ChildTaskTypes.Add(ReadTask(child));
            return task;
        }

        private static List<FeatureInfo> ReadFeatures(string taskGUID)
        {
            var model = LoadModel();
            var task = model == null ? null : model.SelectNodes("//task").Cast<XmlElement>().FirstOrDefault(t => t.GetAttribute("guid") == taskGUID);
            if (task == null)
                return null;
            var features = new List<FeatureInfo>();
            foreach (var f in Children(task))
            {
                var info = new FeatureInfo();
                info.Attributes = new List<KeyValuePair<string, string>>();
                info.Attributes.Add(new KeyValuePair<string, string>("FeatureId", f.GetAttribute("id")));
                info.Attributes.Add(new KeyValuePair<string, string>("FeatureType", f.GetAttribute("type")));
                info.RenderInfos = new List<List<KeyValuePair<string, string>>>();
                foreach (var c in Children(f))
                {
                    if (c.Name == "attribute")
                        info.Attributes.Add(new KeyValuePair<string, string>(c.GetAttribute("name"), c.GetAttribute("value")));
                    else if (c.Name == "render")
                        info.RenderInfos.Add(c.Attributes.Cast<XmlAttribute>().Select(a => new KeyValuePair<string, string>(a.Name, a.Value)).ToList());
                    else
                        info.Geom = ReadGeometry(c);
                }
                features.Add(info);
            }
            return features;
        }

        private static IEnumerable<int> GeometryTypes(Geometry g)
        {
            var multi = g as NDAPI_MultiGeometry;
            if (multi == null)
                return new[] { (int)g.Type };
            return multi.Geometries.SelectMany(GeometryTypes);
        }

        private static IEnumerable<XmlElement> Children(XmlElement e)
        {
            return e.ChildNodes.OfType<XmlElement>();
        }

        private static List<Geometry> Parts(XmlElement e)
        {
            return Children(e).Select(ReadGeometry).ToList();
        }

        private static double Number(XmlElement e, string name)
        {
            var s = e.GetAttribute(name);
            return s.Length == 0 ? 0 : double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static NDAPI_Point ReadPoint(XmlElement e)
        {
            return new NDAPI_Point { X = Number(e, "x"), Y = Number(e, "y"), Z = Number(e, "z") };
        }

        private static NDAPI_Polyline ReadPolyline(XmlElement e)
        {
            var line = new NDAPI_Polyline();
            foreach (var v in Children(e))
                line.Vertices.Add(new PolylineVertex { X = Number(v, "x"), Y = Number(v, "y"), Z = Number(v, "z"), Bulge = Number(v, "bulge") });
            return line;
        }

        private static Geometry ReadGeometry(XmlElement e)
        {
            switch (e.Name)
            {
                case "point":
                    return ReadPoint(e);
                case "polyline":
                    return ReadPolyline(e);
                case "designcurve":
                    return new NDAPI_DesignCurve { ComputedCurve = ReadPolyline(e) };
                case "grid":
                    var grid = new NDAPI_GridSurface();
                    grid.LowleftCorner = ReadPoint(e);
                    grid.DirectionVerter = new NDAPI_Point { X = Number(e, "dx"), Y = Number(e, "dy") };
                    grid.GridSize = Number(e, "size");
                    grid.NumberOfRows = (int)Number(e, "rows");
                    grid.NumberOfColumns = (int)Number(e, "columns");
                    grid.GridValues = e.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToList();
                    return grid;
                case "tin":
                    var tin = new NDAPI_TinSurface();
                    tin.Vertexes = Children(e).Select(ReadPoint).ToList();
                    tin.Indexes = e.GetAttribute("indexes").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                    return tin;
                case "bounded":
                    var rings = Parts(e);
                    return new NDAPI_BoundedSurface { OuterRing = rings[0], InnerRings = rings.Skip(1).ToList() };
                case "solid":
                    return new NDAPI_BoundedSolid { Boundaries = Parts(e) };
                case "extrusion":
                    return new NDAPI_ExtrusionSolid { Boundary = (NDAPI_BoundedSolid)Parts(e)[0] };
                case "multi":
                    return new NDAPI_MultiGeometry { Geometries = Parts(e) };
                default:
                    return new NDAPI_Annotation();
            }
        }
    }
}
