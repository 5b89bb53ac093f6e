/*
 * Checks the model that Harness.Build produces by draining each of its pull-style iterators and
 * comparing the collected text with expected lists; each iterator signals the end by returning
 * false or null. Info entries, materials, groups, surfaces, breaklines, areas, point features and
 * task groups are read in that order. The info index passed by ref through the feature iterators
 * runs through all four feature kinds in the same order as the info entries. The last test shows
 * how group cut modes split surfaces into phases and how a surface missing from the material map
 * comes out only as a mesh.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NovapointPlugin;
using PluginReader;
using Xunit;

public class IteratorTests
{
    [Fact]
    public void BuildHandsTheTaskToTheModelerThroughTheIterators()
    {
        Harness.Reset();
        var model = Harness.Build("Filename;Roads/Road A");

        // The ref variables receive each entry in turn; Bridge deck and Lamp_lamp appear twice, so
        // ten groups yield twelve info entries.
        string info = "", name = "", guid = "", material = "";
        var type = GROUP_TYPE.NOT_INITIALIZED;
        var infos = new List<string>();
        while (model.getNextInfo(ref info, ref name, ref guid, ref type))
            infos.Add(name + " " + type);
        Assert.Equal(new[] { "Terrain grid SURFACE", "Road surface SURFACE", "Bridge deck SURFACE", "Bridge deck SURFACE", "Wall SURFACE",
            "Existing terrain SURFACE", "Kerb BREAKLINE", "Centerline BREAKLINE", "Fence BREAKLINE", "Parking AREAS", "Lamp_lamp POINT", "Lamp_lamp POINT" }, infos);

        var materials = new List<string>();
        Controller.MgdPluginMaterial mat;
        while ((mat = model.getNextMaterial()) != null)
            materials.Add(mat.name);
        Assert.Equal(new[] { "Lamp", "Paint", "Grass", "Asphalt", "Brick" }, materials);

        var groups = new List<string>();
        MgdPluginGroup group;
        while ((group = model.getNextGroup()) != null)
            groups.Add(group.groupIndex + " " + group.name);
        Assert.Equal(new[] { "1 Lamp_lamp", "2 Kerb", "3 Centerline", "4 Terrain grid", "5 Road surface", "6 Parking", "7 Bridge deck", "8 Wall",
            "9 Fence", "10 Existing terrain" }, groups);

        var items = new List<string>();
        int infoIndex = -1, groupIndex = 0;
        var cutMode = CUT_MODE.NOT_USED;
        VMESurface s;
        // infoIndex starts at -1 and is set by each call; across surfaces, breaklines, areas and
        // points it runs 0 to 11, matching the order of the info list.
        while ((s = model.getNextMeshOrSurface(false, ref infoIndex, ref groupIndex, ref material, ref cutMode)) != null)
            items.Add(s.FeatureTypeName + " " + groupIndex + " " + material + " " + cutMode + " " + infoIndex + " " + s.triangles.Count);
        // Once surfaces are drained, a mesh request returns nothing for this model.
        Assert.Null(model.getNextMeshOrSurface(true, ref infoIndex, ref groupIndex, ref material, ref cutMode));
        VMEBreakline b;
        while ((b = model.getNextBreakline(ref infoIndex, ref groupIndex, ref material)) != null)
            items.Add(b.FeatureTypeName + " " + groupIndex + " " + material + " " + infoIndex + " " + b.points.Count);
        VMEArea a;
        while ((a = model.getNextArea(ref infoIndex, ref groupIndex, ref material, ref cutMode)) != null)
            items.Add(a.FeatureTypeName + " " + groupIndex + " " + material + " " + cutMode + " " + infoIndex + " " + a.outerRing.points.Count);
        VMEPointFeature p;
        while ((p = model.getNextPointFeature(ref infoIndex, ref groupIndex, ref material)) != null)
            items.Add(p.FeatureTypeName + " " + groupIndex + " " + material + " " + infoIndex + " " + p.mLocation.x);
        // Each entry reads name, group index, material, cut mode where the kind has one, info
        // index and a size. The size is the triangle count, point count, outer-ring vertex count
        // or the x of the location. Fence has an empty material, which gives the double space.
        Assert.Equal(new[] { "Terrain grid 4 Grass INSERT_FOR_CUTTING 0 4", "Road surface 5 Asphalt INSERT_FOR_CUTTING 1 2",
            "Bridge deck 7 Concrete INSERT_FOR_CUTTING 2 1", "Bridge deck 7 Concrete INSERT_FOR_CUTTING 3 1", "Wall 8 Brick INSERT_FOR_CUTTING 4 2",
            "Existing terrain 10 Grass INSERT_FOR_CUTTING 5 1", "Kerb 2 Concrete 6 13", "Centerline 3 Paint 7 3", "Fence 9  8 2",
            "Parking 6 Default NO_CUT 9 4", "Lamp_lamp 1 Lamp 10 5", "Lamp_lamp 1 Lamp 11 15" }, items);

        // Lamp and Brick give their positions 0 and 4 in the material list above. Concrete, used
        // by features but not listed, gives -2, and Default gives -1.
        Assert.Equal(new[] { -2, -1, 0, 4 }, new[] { "Concrete", "Default", "Lamp", "Brick" }.Select(model.getMaterialIndex));
        // The task group joins its path parts with slashes, and the iterator ends after one value.
        Assert.Equal("Riverside/Riverside/Roads/Road A", model.getNextTaskGroup());
        Assert.Null(model.getNextTaskGroup());

        // A minimal model with binder B, model M, folder F and task T shows the order of parts in
        // the task group path.
        File.WriteAllText(Path.Combine(Harness.Folder, "test-model.xml"), "<model name='M' binder='B'><folder name='F'><task name='T' guid='f'>"
            + Harness.Tin("N00000005000000000001001", "Red") + "</task></folder></model>");
        Harness.Reset("test-model.xml");
        Assert.Equal("B/M/F/T", Harness.Build("Filename;F/T").getNextTaskGroup());
    }

    [Fact]
    public void EachAreaGetsItsOwnInfoIndex()
    {
        var ring = "<polyline><vertex x='0' y='0'/><vertex x='1' y='0'/><vertex x='0' y='1'/></polyline>";
        // Two single-ring areas of different types, P1 and P2, each with a three-vertex ring.
        Harness.Model("<feature id='N00000006000000000001001' type='P1'><multi><bounded>" + ring + "</bounded></multi></feature>"
            + "<feature id='N00000006010000000001001' type='P2'><multi><bounded>" + ring + "</bounded></multi></feature>");
        var model = Harness.Build();

        string info = "", name = "", guid = "", material = "";
        var type = GROUP_TYPE.NOT_INITIALIZED;
        // The info iterator is drained before areas are read, as in the first test.
        while (model.getNextInfo(ref info, ref name, ref guid, ref type))
            ;
        int infoIndex = -1, groupIndex = 0;
        var cutMode = CUT_MODE.NO_CUT;
        var indexes = new List<int>();
        // Each area gets its own index, 0 then 1, rather than both sharing one.
        while (model.getNextArea(ref infoIndex, ref groupIndex, ref material, ref cutMode) != null)
            indexes.Add(infoIndex);
        Assert.Equal(new[] { 0, 1 }, indexes);
    }

    [Fact]
    public void SurfacesComeInCutModePhasesAndMeshesAsNotUsed()
    {
        var names = new[] { "N", "C", "W", "U", "M" };
        // Feature ids carry 100 + 10 * i padded to ten digits, so N gets 0000000100 and M gets
        // 0000000140, and each surface renders with a material named after itself.
        Harness.Model(string.Concat(names.Select((n, i) => Harness.Tin("N" + (100 + 10 * i).ToString("D10") + "0000000001001", n, "<render Material='" + n + "'/>"))));
        // The map lists surface types 100 to 130 and leaves out M's 140.
        Harness.MaterialMap("<VM-MAP><surfacetype id='100'/><surfacetype id='110'/><surfacetype id='120'/><surfacetype id='130'/></VM-MAP>");
        var config = PresenterDesign3D.currentConfig;
        config.Filename = "Work";
        var modes = new[] { CUT_MODE.NO_CUT, CUT_MODE.CUT, CUT_MODE.WELD, CUT_MODE.CUT, CUT_MODE.NO_CUT };
        for (int i = 0; i < names.Length; i++)
            config.groups.Add(new MgdPluginGroup(names[i], names[i], modes[i], GROUP_TYPE.SURFACE, names[i] != "U", 0));
        var model = Harness.Build(PresenterDesign3D.getConfiguration());

        foreach (var mesh in new[] { false, true })
        {
            int infoIndex = 0, groupIndex = 0;
            string material = "";
            var cutMode = CUT_MODE.NO_CUT;
            var items = new List<string>();
            VMESurface s;
            while ((s = model.getNextMeshOrSurface(mesh, ref infoIndex, ref groupIndex, ref material, ref cutMode)) != null)
                items.Add(s.FeatureTypeName + " " + cutMode);
            // NO_CUT groups come first as INSERT_FOR_CUTTING, then CUT and WELD groups as their
            // DONT_INSERT modes, then the same CUT and WELD surfaces again as NO_CUT. M appears
            // only in the mesh pass, as NOT_USED.
            Assert.Equal(mesh ? new[] { "M NOT_USED" } : new[] { "N INSERT_FOR_CUTTING", "C CUT_DONT_INSERT", "W WELD_DONT_INSERT", "C NO_CUT", "W NO_CUT" }, items);
        }
    }
}
