/*
 * Holds the plain geometry objects handed to the modeler: 3D points, triangles given as three
 * integer indices, polylines and areas. VMEGeometry is the shared base that records a feature type
 * name, a numeric GeometryType and a GUID, and it reads appearance settings from renderAttrs. An
 * area is built from one outer ring and any number of inner rings, and each ring is a
 * VMEBreakline. Fields are public and mostly filled after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using Vianova.Novapoint.Service.Geometry;
using FeatureInfo = Vianova.Novapoint.Service.Commands.GetFeatureCommandResult.FeatureInfo;

namespace PluginReader
{
    public class VMEPoint3d
    {
        public double x;
        public double y;
        public double z;
        /// <summary>
        /// Neither constructor sets it, so it stays 0 until it is assigned.
        /// </summary>
        public int index;

        public VMEPoint3d()
        {
        }

        public VMEPoint3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    /// <summary>
    /// Adds nothing to VMEPoint3d and can be used wherever one is expected.
    /// </summary>
    public class Point3d : VMEPoint3d
    {
        public Point3d()
        {
        }

        public Point3d(double x, double y, double z) : base(x, y, z)
        {
        }
    }

    /// <summary>
    /// Stores three integer vertex references in the order given to the constructor.
    /// </summary>
    public class VMETriangle
    {
        public int v1;
        public int v2;
        public int v3;

        public VMETriangle(int v1, int v2, int v3)
        {
            this.v1 = v1;
            this.v2 = v2;
            this.v3 = v3;
        }
    }

    public class VMEGeometry
    {
        /// <summary>
        /// Holds a GeometryType value as an int, set through SetTypeInformation.
        /// </summary>
        public int GeoType;
        /// <summary>
        /// Read by GetAppearance. A null value means no appearance settings, and the defaults are
        /// returned.
        /// </summary>
        public List<List<KeyValuePair<string, string>>> renderAttrs;
        /// <summary>
        /// Starts empty, so GetFeatureTypePID returns 0 until an id is set.
        /// </summary>
        private string featureTypeId = string.Empty;

        public string FeatureTypeName { get; private set; }
        public string GeoGUID { get; private set; }

        public void SetGeoGUID(string guid)
        {
            GeoGUID = guid;
        }

        public void SetFeatureTypeId(string featureId)
        {
            featureTypeId = featureId;
        }

        public void SetFeatureTypeId(FeatureInfo featureInfo)
        {
            // Uses the value of the first entry in featureInfo.Attributes as the feature id.
            SetFeatureTypeId(featureInfo.Attributes[0].Value);
        }

        // the feature type's PID: characters 1 to 10 of a 24-character feature id
        public int GetFeatureTypePID()
        {
            // Any length other than 24 gives 0. For an id whose characters 1–10 are "0000012345",
            // the result is 12345; non-numeric characters there make Convert.ToInt32 throw.
            if (featureTypeId.Length != 24)
                return 0;
            return Convert.ToInt32(featureTypeId.Substring(1, 10));
        }

        public void SetTypeInformation(string name, int geoType)
        {
            FeatureTypeName = name;
            GeoType = geoType;
        }

        public void SetTypeInformation(string name, GeometryType geoType)
        {
            SetTypeInformation(name, (int)geoType);
        }

        /// <summary>
        /// Several types share one name, so DESIGNCURVE also gives "Polyline". Other values fall
        /// back to the enum's own name, and an undefined number comes back as its digits.
        /// </summary>
        public string GeometryTypeName()
        {
            switch ((GeometryType)GeoType)
            {
                case GeometryType.POLYLINE:
                case GeometryType.DESIGNCURVE:
                    return "Polyline";
                case GeometryType.TINSURFACE:
                    return "TinSurface";
                case GeometryType.GRIDSURFACE:
                case GeometryType.BOUNDEDSURFACE:
                    return "Surface";
                case GeometryType.MULTIGEOMETRY:
                    return "Composite";
                case GeometryType.SOLID:
                case GeometryType.EXTRUSIONSOLID:
                    return "Solid";
                case GeometryType.POINT:
                    return "Point";
                default:
                    return ((GeometryType)GeoType).ToString();
            }
        }

        /// <summary>
        /// Every output starts empty, with cutMode 0. Entries are read in list order, and a later
        /// key overwrites an earlier one, so the last "Material" wins; unknown keys are ignored.
        /// </summary>
        public bool GetAppearance(out string texture, out Color color, out string material,
            out Color emission, out Color diffuse, out int cutMode)
        {
            texture = string.Empty;
            material = string.Empty;
            color = emission = diffuse = Color.Empty;
            cutMode = 0;
            if (renderAttrs == null)
                return true;
            try
            {
                foreach (var renderInfo in renderAttrs)
                {
                    foreach (var attr in renderInfo)
                    {
                        switch (attr.Key)
                        {
                            case "Texture":
                                texture = attr.Value;
                                break;
                            case "Material":
                                material = attr.Value;
                                break;
                            case "Color":
                                color = VdcModuleCommon.GenericsSerializer.HexToColor(attr.Value);
                                break;
                            case "Emission":
                                emission = VdcModuleCommon.GenericsSerializer.HexToColor(attr.Value);
                                break;
                            case "Diffuse":
                                diffuse = VdcModuleCommon.GenericsSerializer.HexToColor(attr.Value);
                                break;
                            case "CutMode":
                                cutMode = int.Parse(attr.Value);
                                break;
                        }
                    }
                }
            }
            catch (FormatException)
            {
                // Only a FormatException is turned into false. Outputs set before the bad entry
                // keep their values, and other exceptions propagate.
                return false;
            }
            return true;
        }
    }

    public class VMEPipeSection
    {
        public double radius;

        public bool isCircle()
        {
            // A radius of 0 or less counts as not circular.
            return radius > 0;
        }
    }

    public class VMEBreakline : VMEGeometry
    {
        public List<VMEPoint3d> points = new List<VMEPoint3d>();
        public NameValueCollection featureData = new NameValueCollection();
        public bool isDesignCurve = false;
        /// <summary>
        /// Stays null unless a section is attached.
        /// </summary>
        public VMEPipeSection section = null;
    }

    public class VMEArea : VMEGeometry
    {
        public int index;
        /// <summary>
        /// Starts as an empty ring, and innerRings starts as an empty list, so an area with no
        /// holes needs no extra setup.
        /// </summary>
        public VMEBreakline outerRing = new VMEBreakline();
        public List<VMEBreakline> innerRings = new List<VMEBreakline>();
        public NameValueCollection featureData = new NameValueCollection();
    }
}
