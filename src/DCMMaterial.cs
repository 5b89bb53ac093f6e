/*
 * Holds plain data: a material with a name, a color and an optional texture that formats itself
 * for display, plus two geometry kinds. A surface collects triangles, breaklines, feature
 * attributes and a point table, and a point feature holds one location with attributes. Each
 * geometry constructor sets GeoType, 5 for surfaces and 1 for point features, so holders of the
 * base type can tell them apart.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using NovapointPlugin;

namespace NovapointPlugin
{
    public class DCMMaterial
    {
        public bool bUpdated = false;
        public string name = string.Empty;
        public Color color = Color.Empty;
        public string texture = string.Empty;

        /// <summary>
        /// With name "Road", texture "asphalt.png" and Color.Red, this gives "Material Road
        /// (asphalt.png , Color [Red])". An empty texture drops that part and its separator,
        /// leaving only the color.
        /// </summary>
        public override string ToString()
        {
            string ss = "Material " + name + " (";

            if (!string.IsNullOrEmpty(texture))
            {
                ss += texture;
                ss += " , ";
            }
            ss += color.ToString();
            ss += ")";
            return ss;
        }
    }
}

namespace PluginReader
{
    public class VMESurface : VMEGeometry
    {
        public int index;
        public bool inValideZ = false;

        public List<VMETriangle> triangles = new List<VMETriangle>();
        public List<VMEBreakline> breakLines = new List<VMEBreakline>();
        public NameValueCollection featureData = new NameValueCollection();
        public Hashtable trianglePoints = new Hashtable();

        public VMESurface()
        {
            this.GeoType = 5;
        }
    }

    public class VMEPointFeature : VMEGeometry
    {
        public Point3d mLocation = new Point3d();
        public NameValueCollection featureData = new NameValueCollection();

        public VMEPointFeature()
        {
            GeoType = 1;
        }
    }
}
