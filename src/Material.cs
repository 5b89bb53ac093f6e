/*
 * Holds a material's colours, each as four floats from 0 to 1, along with its surface and physics
 * settings; a new VMColor is opaque mid grey.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Controller
{
	public class VMColor
	{
		public float a = 1;
		public float r = 0.5f;
		public float g = 0.5f;
		public float b = 0.5f;

		public VMColor() { }

		/// <summary>
		/// Scales each 0–255 channel to 0..1, so a red value of 128 gives about 0.502.
		/// </summary>
		public VMColor(System.Drawing.Color color)
		{
			a = (1.0f * color.A) / 255.0f;
			r = (1.0f * color.R) / 255.0f;
			g = (1.0f * color.G) / 255.0f;
			b = (1.0f * color.B) / 255.0f;
		}
	}

	public class MgdPluginMaterial : ICloneable
	{
		public MgdPluginMaterial(){}
		
		public  string name = string.Empty;
		public  string texture = string.Empty;

		public  VMColor color = new VMColor();
		public  VMColor ambient = new VMColor();
		public  VMColor diffuse = new VMColor();
		public  VMColor specular = new VMColor();
		public  VMColor emission = new VMColor();
		public  float transparency = 0.0f;
		public  float shininess = 0.0f;
		public  bool reflective = false;
		public  float physics_friction= 0.3f;
		public  float physics_restitution = 0.0f;
		
		/// <summary>
		/// MemberwiseClone is shallow, so the copy shares the same VMColor objects and editing a
		/// colour on one changes the other.
		/// </summary>
		public object Clone()
		{
		  return this.MemberwiseClone ();
		}
	}

}
