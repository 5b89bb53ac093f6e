// Stand-in for the Novapoint DCM API's geometry classes (Vianova.Novapoint.Service.Geometry) and the feature
// info that its feature calls hand back (Vianova.Novapoint.Service.Commands).
using System.Collections.Generic;

namespace Vianova.Novapoint.Service.Geometry
{
    public enum GeometryType : uint
    {
        POINT = 1,
        POLYLINE = 2,
        DESIGNCURVE = 3,
        GRIDSURFACE = 4,
        TINSURFACE = 5,
        BOUNDEDSURFACE = 6,
        SOLID = 7,
        EXTRUSIONSOLID = 8,
        ANNOTATION = 9,
        MULTIGEOMETRY = 65536,
    }

    public class Geometry
    {
        public uint Type;

        public Geometry(GeometryType type)
        {
            Type = (uint)type;
        }
    }

    public class NDAPI_Point : Geometry
    {
        public double X;
        public double Y;
        public double Z;

        public NDAPI_Point() : base(GeometryType.POINT) { }
    }

    public class NDAPI_Polyline : Geometry
    {
        public List<PolylineVertex> Vertices = new List<PolylineVertex>();

        public NDAPI_Polyline() : base(GeometryType.POLYLINE) { }
    }

    public class NDAPI_DesignCurve : Geometry
    {
        public NDAPI_Polyline ComputedCurve;

        public NDAPI_DesignCurve() : base(GeometryType.DESIGNCURVE) { }
    }

    public class NDAPI_GridSurface : Geometry
    {
        public NDAPI_Point LowleftCorner;
        public NDAPI_Point DirectionVerter;
        public double GridSize;
        public int NumberOfRows;
        public int NumberOfColumns;
        public List<double> GridValues = new List<double>();

        public NDAPI_GridSurface() : base(GeometryType.GRIDSURFACE) { }
    }

    public class NDAPI_TinSurface : Geometry
    {
        public List<NDAPI_Point> Vertexes = new List<NDAPI_Point>();
        public List<int> Indexes = new List<int>();

        public NDAPI_TinSurface() : base(GeometryType.TINSURFACE) { }
    }

    public class NDAPI_BoundedSurface : Geometry
    {
        public Geometry OuterRing;
        public List<Geometry> InnerRings = new List<Geometry>();

        public NDAPI_BoundedSurface() : base(GeometryType.BOUNDEDSURFACE) { }
    }

    public class NDAPI_BoundedSolid : Geometry
    {
        public List<Geometry> Boundaries = new List<Geometry>();

        public NDAPI_BoundedSolid() : base(GeometryType.SOLID) { }
    }

    public class NDAPI_ExtrusionSolid : Geometry
    {
        public NDAPI_BoundedSolid Boundary;

        public NDAPI_ExtrusionSolid() : base(GeometryType.EXTRUSIONSOLID) { }
    }

    public class NDAPI_Annotation : Geometry
    {
        public NDAPI_Annotation() : base(GeometryType.ANNOTATION) { }
    }

    public class NDAPI_MultiGeometry : Geometry
    {
        public List<Geometry> Geometries = new List<Geometry>();

        public NDAPI_MultiGeometry() : base(GeometryType.MULTIGEOMETRY) { }
    }
}

namespace Vianova.Novapoint.Service.Commands
{
    public class GetFeatureCommandResult
    {
        public class FeatureInfo
        {
            public Geometry.Geometry Geom;
            public List<KeyValuePair<string, string>> Attributes;
            public List<List<KeyValuePair<string, string>>> RenderInfos;
        }
    }
}
