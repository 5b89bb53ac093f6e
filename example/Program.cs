// The modeler's part: a 3D modeler loads the plug-in and calls PresenterDesign3D. This program does
// that part and prints what the plug-in hands over.
//   Example configure CONFIG_FILE   the reading window, then the group dialog; OK writes the configuration
//   Example build CONFIG_FILE       reads the task's geometry and walks the iterators
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NovapointPlugin;
using PluginReader;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Gives the plug-in a fixed list of two material names through ModelerServices, so it has
        // materials to offer without a running modeler.
        ModelerServices.getMaterialList = () => new List<string> { "Default", "Concrete" };
        // Points the help path four directories above the program's base directory, at README.md;
        // it is set before any dialog can open.
        Controller.Controller.Instance.helpFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "README.md");
        Console.WriteLine("CanImportFromNovapoint: " + Controller.Controller.CanImportFromNovapoint());
        // Anything other than exactly a command and a file name prints the usage and exits with 2.
        if (args.Length != 2)
        {
            Console.WriteLine("usage: Example configure|build CONFIG_FILE");
            return 2;
        }
        var file = args[1];
        if (args[0] == "configure")
        {
            // Short-circuit order matters: a missing file skips loading and goes straight to the
            // dialog, while an existing file must load with setConfiguration(…, false) before the
            // dialog is shown. Only a true result from ConfigDialog writes the file; any false
            // falls through to the failure message.
            if ((!File.Exists(file) || PresenterDesign3D.setConfiguration(File.ReadAllText(file), false)) && PresenterDesign3D.ConfigDialog())
            {
                var config = PresenterDesign3D.getConfiguration();
                Console.WriteLine(config);
                File.WriteAllText(file, config);
                return 0;
            }
        }
        else if (args[0] == "build" && PresenterDesign3D.setConfiguration(File.ReadAllText(file), true))
        {
            // Walks the model that setConfiguration(…, true) just loaded.
            Walk(PresenterDesign3D.lastSelectedModel);
            return 0;
        }
        // Also reached for an unknown command, so the exit code there is 1 as well.
        Console.WriteLine("Failed: " + PresenterDesign3D.LastErrorMessage);
        return 1;
    }

    static string Points(List<VMEPoint3d> points)
    {
        // Invariant culture keeps a decimal point in every locale; "0.##" drops trailing zeros, so
        // (12.3456, 3, 0.5) prints as "(12.35 3 0.5)".
        return string.Join(" ", points.Select(p => string.Format(CultureInfo.InvariantCulture, "({0:0.##} {1:0.##} {2:0.##})", p.x, p.y, p.z)));
    }

    /// <summary>
    /// Drains each iterator of the model in turn, and each loop stops at the first false or null.
    /// The order is info, materials, groups, surfaces and meshes, breaklines, areas, point
    /// features, material indexes and task groups.
    /// </summary>
    static void Walk(PresenterDesign3D model)
    {
        // These locals are reused by ref across every getNextInfo call, and material is shared
        // with the geometry loops below.
        string info = "", name = "", guid = "", material = "";
        var type = GROUP_TYPE.NOT_INITIALIZED;
        while (model.getNextInfo(ref info, ref name, ref guid, ref type))
            Console.WriteLine("info: " + name + ", " + type + ", GUID " + guid + ": " + info.Replace(Environment.NewLine, "; "));
        Controller.MgdPluginMaterial mat;
        while ((mat = model.getNextMaterial()) != null)
            Console.WriteLine("material: " + mat.name + ", texture '" + mat.texture + "', transparency " + mat.transparency);
        MgdPluginGroup group;
        while ((group = model.getNextGroup()) != null)
            Console.WriteLine("group: " + group);
        // These values are passed by ref to every geometry iterator and printed right after each
        // call, so each line shows what that call left in them.
        int infoIndex = 0, groupIndex = 0;
        var cutMode = CUT_MODE.NO_CUT;
        // False comes first, so all surfaces are listed before any mesh.
        foreach (var mesh in new[] { false, true })
        {
            VMESurface s;
            while ((s = model.getNextMeshOrSurface(mesh, ref infoIndex, ref groupIndex, ref material, ref cutMode)) != null)
                Console.WriteLine((mesh ? "mesh: " : "surface: ") + s.FeatureTypeName + ", group " + groupIndex + ", " + material + ", " + cutMode
                    + ", info " + infoIndex + ": " + s.triangles.Count + " triangles, " + s.trianglePoints.Count + " points");
        }
        VMEBreakline b;
        while ((b = model.getNextBreakline(ref infoIndex, ref groupIndex, ref material)) != null)
            Console.WriteLine("breakline: " + b.FeatureTypeName + ", group " + groupIndex + ", " + material + ", info " + infoIndex + ": " + Points(b.points));
        VMEArea a;
        while ((a = model.getNextArea(ref infoIndex, ref groupIndex, ref material, ref cutMode)) != null)
            Console.WriteLine("area: " + a.FeatureTypeName + ", group " + groupIndex + ", " + material + ", " + cutMode + ", info " + infoIndex
                + ": outer " + Points(a.outerRing.points) + string.Concat(a.innerRings.Select(r => "; inner " + Points(r.points))));
        VMEPointFeature p;
        while ((p = model.getNextPointFeature(ref infoIndex, ref groupIndex, ref material)) != null)
            Console.WriteLine("point: " + p.FeatureTypeName + ", group " + groupIndex + ", " + material + ", info " + infoIndex + ": " + Points(new List<VMEPoint3d> { p.mLocation }));
        // Asks for the index of each distinct material name among the selected groups; two groups
        // with the same material give one line.
        foreach (var m in model.groups.Where(g => g.selected).Select(g => g.materialName).Distinct())
            Console.WriteLine("material index: " + m + " " + model.getMaterialIndex(m));
        string task;
        while ((task = model.getNextTaskGroup()) != null)
            Console.WriteLine("task group: " + task);
    }
}
