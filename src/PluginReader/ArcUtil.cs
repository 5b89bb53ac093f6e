/*
 * Turns one bulged polyline segment into a circular arc and samples points along it. BulgeToArc
 * works out the radius from the chord and the bulge, then finds the centre and the polar angles of
 * both vertices. It also picks a turning direction and packs the result into an ArcUtil.
 * GetGeomtry then sweeps from StartA to EndA in that direction and fills StartPoint and EndPoint
 * as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PluginReader
{
    public class Direction
    {
        public int mDirection = 1;//1: clockwise; 0: counterclockwise

        public Direction(int dir) { mDirection = dir; }

        /// <summary>
        /// Directions are compared by reference, so a separately built Direction(1) matches neither
        /// of these two instances.
        /// </summary>
        public static Direction ClockWise = new Direction(1);
        public static Direction CounterClockWise = new Direction(0);
    }
    public class ArcUtil
    {
        public VMEPoint3d Center;
        /// <summary>
        /// StartPoint and EndPoint stay unset until GetGeomtry runs.
        /// </summary>
        public VMEPoint3d StartPoint;
        public VMEPoint3d EndPoint;
        private double Radius;
        /// <summary>
        /// Angles are in radians, measured from +X about Center.
        /// </summary>
        private double StartA;
        private double EndA;
        private Direction Dir;
      
        public ArcUtil()
        {

        }

        public ArcUtil(VMEPoint3d cen, double r, double startA, double endA, Direction dir)
        {
            Center = cen;
            Radius = r;
            StartA = startA;
            EndA = endA;            
            Dir = dir;

        }
       
        /// <summary>
        /// Only X, Y and Bulge are read from the vertices, and the centre is placed at Z 0.
        /// </summary>
        public static ArcUtil BulgeToArc(Vianova.Novapoint.Service.PolylineVertex polylineVertStart,
                Vianova.Novapoint.Service.PolylineVertex polylineVertEnd)
        {
                         
            {
                double x1 = polylineVertStart.X;
                double y1 = polylineVertStart.Y;
                double x2 = polylineVertEnd.X;
                double y2 = polylineVertEnd.Y;

                // Moves the end coordinate by a relative 1e-7 so that, when the coordinate is
                // nonzero, the chord is not exactly axis-aligned.
                if (y1 == y2)
                    y2 += y1 * 1.0E-07;
                if (x1 == x2)
                    x2 += x1 * 1.0E-07;

                double bulge = polylineVertStart.Bulge;//Math.Tan(angel/4);

                // ac is the arc's included angle; for example, a bulge of 1 gives 4·atan(1) = π, a
                // half circle.
                double ac = 4.0 * Math.Atan(Math.Abs(bulge));
                double bc = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));//length
                // cos(ac/2 − π/2) equals sin(ac/2), so this is the radius: a chord of 2 with a
                // bulge of 1 gives 0.5·2/1 = 1.
                double length = 0.5 * bc / Math.Cos(0.5 * ac - 1.5707963267948966);
                double radius = length; //it is the radius of arc              

                double dx = x2 - x1;
                double dy = y2 - y1;                               
             
                double tan = dy / dx; //tan(test) angular-point distance
                double angel = Math.Atan(tan);//tan(test) angle
                // The quadrant fixes turn atan into the chord's direction; for example, dx −1 and
                // dy 1 give −π/4, plus π, which is 3π/4.
                if (Math.Sign(dy) == -1 && Math.Sign(dx) == -1)//add PI
                {
                    angel = Math.PI + angel;
                }
                else if (Math.Sign(dy) == -1 && Math.Sign(dx) == 1)
                {
                    angel = Math.PI * 2.0 + angel;
                }
                else if (Math.Sign(dy) == 1 && Math.Sign(dx) == -1)
                {
                    angel = Math.PI + angel;
                } 
           
                double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                double judgeCos = len / 2.0;
                // Half the chord divided by the radius is the cosine of the angle between the
                // chord and the line from the start vertex to the centre.
                double lessangel =Math.Acos ( judgeCos / length);
                double arc_angel;
                // The centre moves to the other side of the chord once the arc passes a half
                // circle (|bulge| ≥ 1), so the sign of the turn depends on both tests.
                if (Math.Abs(bulge) < 1.0)
                {
                    if (Math.Sign(bulge) != -1)
                        arc_angel = angel + lessangel;
                    else
                        arc_angel = angel - lessangel;
                }
                else
                {
                    if (Math.Sign(bulge) != -1)
                        arc_angel = angel - lessangel;
                    else
                        arc_angel = angel + lessangel;
                }               
              
                //calculate the circle central point
                double CenX = x1 + length * Math.Cos(arc_angel);
                // The centre lies one radius from the start vertex along arc_angel.
                double CenY = y1 + length * Math.Sin(arc_angel);             
                VMEPoint3d cenPoint = new VMEPoint3d(CenX, CenY, 0);
              
                double dx1 = x1 - CenX;
                double dx2 = x2 - CenX;
                double dy1 = y1 - CenY;
                double dy2 = y2 - CenY;

                // These are the vertices' polar angles about the centre, fixed by quadrant; for
                // example, dx1 −1 and dy1 0 reach the last branch and give π.
                double testAngle1 = Math.Atan(dy1 / dx1);
                double testAngle2 = Math.Atan(dy2 / dx2);
                if (Math.Sign(dy1) == -1 && Math.Sign(dx1) == -1)//add PI
                {
                    testAngle1 = Math.PI + testAngle1;
                }
                else if (Math.Sign(dy1) == -1 && Math.Sign(dx1) != -1)
                {
                    testAngle1 = Math.PI * 2.0 + testAngle1;
                }
                else if (Math.Sign(dx1) == -1)
                {
                    testAngle1 = Math.PI + testAngle1;
                }

                if (Math.Sign(dy2) == -1 && Math.Sign(dx2) == -1)//add PI
                {
                    testAngle2 = Math.PI + testAngle2;
                }
                else if (Math.Sign(dy2) == -1 && Math.Sign(dx2) != -1)
                {
                    testAngle2 = Math.PI * 2 + testAngle2;
                }
                else if (Math.Sign(dx2) == -1)
                {
                    testAngle2 = Math.PI + testAngle2;
                }
              
                double StartA, EndA;
                // With a nonzero start bulge, this swap and the clockwise constructor call below
                // cancel each other out, so the stored StartA is the start vertex's angle.
                if (Math.Sign(bulge) != -1)
                {
                    StartA = testAngle1; EndA = testAngle2;
                }
                else
                { 
                    StartA = testAngle2;
                    EndA = testAngle1;
                }
               
                Direction dir;
                // A zero start bulge takes its sign from the end vertex.
                if (polylineVertStart.Bulge == 0)
                    dir = polylineVertEnd.Bulge < 0 ? Direction.ClockWise : Direction.CounterClockWise;
                else
                    dir = polylineVertStart.Bulge < 0 ? Direction.ClockWise : Direction.CounterClockWise;
               
                ArcUtil arcUtil = dir == Direction.ClockWise ? new ArcUtil(cenPoint, radius, EndA, StartA, dir) :
                                                 new ArcUtil(cenPoint, radius, StartA, EndA, dir);            
                return arcUtil;
            }
        }

        /// <summary>
        /// Returns count + 1 points, running from the StartA point to the EndA point.
        /// </summary>
        public List<VMEPoint3d> GetGeomtry()
        {
            List<VMEPoint3d> PointList = new List<VMEPoint3d>();

            int count = 10;// Resolution of Arc interpolation
            Direction dir = Dir;
            // A null Dir, or any object other than the static ClockWise, takes the
            // counterclockwise branch.
            if (dir == Direction.ClockWise)
            {
                double StepA = 0;
                // Equal angles leave the step at 0, so every point coincides.
                if (EndA != StartA)
                {
                    // Otherwise the sweep wraps through 0; for example, StartA 0.5 and EndA 6.0
                    // give (2π − 5.5)/10 ≈ 0.078 per step and end near −0.283, the same direction
                    // as 6.0.
                    if (EndA < StartA)
                        StepA = (StartA - EndA) / count;
                    else
                        StepA = (Math.PI * 2 - (EndA - StartA)) / count;
                }

                double startA = StartA; //Clockwise Start from StartA (bigger) to EndA(smaller)   
                for (int i = 0; i <= count; i++)
                {
                    double Angle = startA - i * StepA;
                    double X = Center.x + Radius * Math.Cos(Angle);
                    double Y = Center.y + Radius * Math.Sin(Angle);
                    double Z = Center.z;
                    VMEPoint3d POINT = new VMEPoint3d(X, Y, Z);

                    PointList.Add(POINT);
                }

                //get start / end point
                double fromX = Center.x + Radius * Math.Cos(StartA);
                double fromY = Center.y + Radius * Math.Sin(StartA);
                double fromZ = Center.z;
                double toX = Center.x + Radius * Math.Cos(EndA);
                double toY = Center.y + Radius * Math.Sin(EndA);
                double toZ = Center.z;
                // These are recomputed from the stored angles, so they match the first and last
                // samples up to rounding.
                StartPoint = new VMEPoint3d(fromX, fromY, fromZ);
                EndPoint = new VMEPoint3d(toX, toY, toZ);
                
            }
            else
            {
                double StepA = 0;
                if (EndA != StartA)
                {
                    // This mirrors the clockwise wrap: StartA 6.0 and EndA 0.5 give (2π − 6.0 +
                    // 0.5)/10 ≈ 0.078 per step.
                    if (EndA > StartA)
                        StepA = (EndA - StartA) / count;
                    else
                        StepA = (Math.PI * 2 - StartA + EndA) / count;
                }

                double startA = StartA; //Counterclockwise Start from StartA(smaller) to EndA(bigger)   
                for (int i = 0; i <= count; i++)
                {
                    // Angles may go past 2π after a wrap, and cos and sin still place them
                    // correctly.
                    double Angle = startA + i * StepA;
                    double X = Center.x + Radius * Math.Cos(Angle);
                    double Y = Center.y + Radius * Math.Sin(Angle);
                    double Z = Center.z;
                    VMEPoint3d POINT = new VMEPoint3d(X, Y, Z);

                    PointList.Add(POINT);
                }

                //get start /end point
                double fromX = Center.x + Radius * Math.Cos(StartA);
                double fromY = Center.y + Radius * Math.Sin(StartA);
                double fromZ = Center.z;
                double toX = Center.x + Radius * Math.Cos(EndA);
                double toY = Center.y + Radius * Math.Sin(EndA);
                double toZ = Center.z;
                StartPoint = new VMEPoint3d(fromX, fromY, fromZ);
                EndPoint = new VMEPoint3d(toX, toY, toZ);  
            }

            return PointList;
        }
    }
}
