/*
 * Wraps a VMEPoint3d together with an integer index, and the two-argument constructor writes the
 * same id onto the point and into pointIndex.
 */
using VdcModuleCommon;

namespace PluginReader
{
    public class Point
    {
        private int _pointIndex;
        private VMEPoint3d _point;

        public Point()
        { }

        public Point(VMEPoint3d p, int id)
        {
            this.point = p;
            // Later writes to pointIndex do not change point.index, so the two values can drift
            // apart.
            this.point.index = id;
            this._pointIndex = id;
        }

        public VMEPoint3d point
        {
            get { return _point; }
            set { _point = value; }
        }
        public int pointIndex
        {
            get
            {
                return _pointIndex;
            }
            set
            {
                _pointIndex = value;
            }
        }
    }
}
