using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NovapointPlugin;
using PluginReader;
using Vianova.Novapoint.Service;
using Xunit;

public class BuildTests
{
    [Fact]
    public void BuildReadsTheWholeTaskAndMakesMeshesOfSurfacesThatMaterialMapDoesNotList()
    {
        // Reset deletes the materialmap.xml copy at the Windows-style path, so the map has to be
        // written after it, not before.
        Harness.Reset();
        // Only feature type id 105 is listed here, so only "Road surface" is expected among
        // surfaces; the other surface types from sample-model.xml are expected among meshes3d.
        Harness.MaterialMap("<VM-MAP><surfacetype id='105'>Road surface</surfacetype></VM-MAP>");
        var model = Harness.Build("Filename;Roads/Road A");

        Assert.Equal(new[] { "Road surface" }, model.surfaces.Select(s => s.FeatureTypeName));
        Assert.Equal(new[] { "Existing terrain", "Wall", "Bridge deck", "Bridge deck", "Terrain grid" }, model.meshes3d.Select(s => s.FeatureTypeName));
        Assert.Equal(new[] { 1, 2, 1, 1, 4 }, model.meshes3d.Select(s => s.triangles.Count));
        Assert.Equal(new[] { "Kerb 13", "Centerline 3", "Fence 2" }, model.breaklines.Select(b => b.FeatureTypeName + " " + b.points.Count));
        // Only the centerline is expected to be flagged as a design curve; kerb and fence are
        // plain polylines.
        Assert.Equal(new[] { false, true, false }, model.breaklines.Select(b => b.isDesignCurve));
        var area = model.areas.Single();
        Assert.Equal(new[] { 4, 3 }, new[] { area.outerRing.points.Count, area.innerRings.Single().points.Count });
        Assert.Equal(new[] { "5 25 1", "15 25 1" }, model.pointfeatures.Select(p => p.mLocation.x + " " + p.mLocation.y + " " + p.mLocation.z));
        Assert.Equal("Lamp_lamp POINT, Kerb BREAKLINE, Centerline BREAKLINE, Terrain grid SURFACE, Road surface SURFACE, Parking AREAS, "
            + "Bridge deck SOLID, Wall SOLID, Fence BREAKLINE, Existing terrain SURFACE", string.Join(", ", model.groups.Select(g => g.name + " " + g.type)));
    }

    [Fact]
    public void MaterialsTakeColourAndTextureFromTheRenderInfos()
    {
        // The texture path names a file that exists, the model file itself, and the material is
        // expected to carry that path through unchanged.
        var texture = Path.Combine(Harness.Folder, "sample-model.xml");
        Harness.Model(Harness.Tin("N00000005000000000001001", "Red", "<render Material='Red' Color='80FF0000' Texture='" + texture + "'/>"));
        var model = Harness.Build();

        var mat = model.getNextMaterial();
        Assert.Equal(new[] { "Red", texture }, new[] { mat.name, mat.texture });
        // Color is read as hex ARGB. With 80FF0000, alpha 0x80 = 128 and red 0xFF gives r = 1, g =
        // b = 0, and transparency = 1 - 128/255.
        Assert.Equal(new[] { 1f, 0f, 0f, 1f - 128f / 255f }, new[] { mat.diffuse.r, mat.diffuse.g, mat.diffuse.b, mat.transparency });
        Assert.Equal("Red", model.groups.Single().materialName);
    }

    [Fact]
    public void TopLevelTinsAndPolylinesKeepTheirAttributesAndRenderInfos()
    {
        // Removing the multi wrapper makes the tin the feature's own geometry, like the Ditch
        // polyline, so both groups come from features without a multi.
        Harness.Model(Harness.Tin("N00000005000000000001001", "Ground", "<attribute name='Name' value='Field'/><render Material='Grass'/>").Replace("<multi>", "").Replace("</multi>", "")
            + "<feature id='N00000005010000000001001' type='Ditch'><render Material='Water'/><polyline><vertex x='0' y='0'/><vertex x='1' y='0'/></polyline></feature>");
        var model = Harness.Build();

        string info = "", name = "", guid = "";
        var type = GROUP_TYPE.NOT_INITIALIZED;
        // The first info entry is expected to hold the tin's extra attribute, written as "Name:
        // Field".
        Assert.True(model.getNextInfo(ref info, ref name, ref guid, ref type));
        Assert.Contains("Name: Field", info);
        Assert.Equal(new[] { "Ground Grass", "Ditch Water" }, model.groups.Select(g => g.name + " " + g.materialName));
    }

    /// <summary>
    /// Each progress report rewrites the model with feature A only. Any read that follows the first
    /// report therefore sees fewer features than the id list already fetched.
    /// </summary>
    class ShrinkingTask : IProcessCallback
    {
        public void ReportProgress(int val, int nTotal)
        {
            Harness.WriteModel(Harness.Tin("N00000005000000000001001", "A"));
        }

        public void SetText(string text)
        {
        }

        public bool IsAborting { get { return false; } }
    }

    [Fact]
    public void ATaskIsReadOnceEvenWhenTheBulkReadAnswersFewerFeaturesThanTheIdList()
    {
        // The id list holds A and B, but the bulk read done after a progress report finds only A.
        // The read must still succeed and give A exactly once.
        Harness.Model(Harness.Tin("N00000005000000000001001", "A") + Harness.Tin("N00000005010000000001001", "B"));
        var model = new PresenterDesign3D();
        Assert.True(model.NovapointRead("Work", true, new ShrinkingTask()));
        Assert.Equal(new[] { "A" }, model.surfaces.Select(s => s.FeatureTypeName));
    }

    [Fact]
    public void ATaskIsFoundByItsFolderPath()
    {
        // Both folders hold a task named T with the same feature id. Only the folder part of the
        // path "B/T" tells them apart.
        File.WriteAllText(Path.Combine(Harness.Folder, "test-model.xml"), "<model name='M' binder='B'><folder name='A'><task name='T' guid='a'>"
            + Harness.Tin("N00000005000000000001001", "InA") + "</task></folder><folder name='B'><task name='T' guid='b'>"
            + Harness.Tin("N00000005000000000001001", "InB") + "</task></folder></model>");
        Harness.Reset("test-model.xml");
        Assert.Equal("InB", Harness.Build("Filename;B/T").surfaces.Single().FeatureTypeName);
    }

    [Fact]
    public void ARenderValueThatCannotBeReadFailsTheBuild()
    {
        Harness.Model(Harness.Tin("N00000005000000000001001", "Red", "<render Material='Red' Color='NOTACOLR'/>"));
        Func<string> message = null;
        // WhenMessageBox is registered before setConfiguration so that its timer is running when
        // the box opens. Its text is read only after OnUi has returned.
        Harness.OnUi(() =>
        {
            message = Harness.WhenMessageBox();
            Assert.False(PresenterDesign3D.setConfiguration("Filename;Work", true));
        });
        Assert.Equal("Failed to get appearance of 'Red'", message());
        Assert.Equal("Could not read task 'Work'", PresenterDesign3D.LastErrorMessage);
    }

    [Fact]
    public void ABulgeBecomesArcPointsTurningItsWay()
    {
        // From (0,20) to (10,20) a bulge of ±1 is a half circle with centre (5,20) and radius 5.
        // Its middle point (index 5) lies at y = 15 for bulge 1 and at y = 25 for bulge -1.
        foreach (var bulge in new[] { 1.0, -1.0 })
        {
            var points = ArcUtil.BulgeToArc(new PolylineVertex { X = 0, Y = 20, Bulge = bulge }, new PolylineVertex { X = 10, Y = 20 }).GetGeomtry();
            Assert.Equal(11, points.Count);
            Assert.All(points, p => Assert.Equal(5, Math.Sqrt((p.x - 5) * (p.x - 5) + (p.y - 20) * (p.y - 20)), 4));
            Assert.Equal(new[] { 0.0, 5, 10 }, new[] { points[0].x, points[5].x, points[10].x }.Select(x => Math.Round(x, 4)));
            Assert.Equal(20 - 5 * bulge, points[5].y, 4);
        }
    }

    [Fact]
    public void GridCellsGiveTrianglesOfTheirHeightsAndTinsBelowMinus10000AreLeftOut()
    {
        // The grid has its corner at (10,20), steps of 2 along x (dx=1, dy=0), 2 rows and 3
        // columns, and values read row by row. Value 5 is row 1, column 1, at (12,22). The -9999
        // value gets no point, leaving 5 points. The triangle that would touch it is missing, so
        // the two cells give 3 triangles, not 4. "Deep" has one vertex at z = -20000 and must not
        // appear at all.
        Harness.Model("<feature id='N00000008000000000001001' type='Grid'><multi><grid x='10' y='20' dx='1' dy='0' size='2' rows='2' columns='3'>1 2 3 4 5 -9999</grid></multi></feature>"
            + Harness.Tin("N00000008010000000001001", "Deep", "", "-20000") + Harness.Tin("N00000008020000000001001", "Tin"));
        var model = Harness.Build();

        Assert.Equal(new[] { "Grid", "Tin" }, model.surfaces.Select(s => s.FeatureTypeName));
        var grid = model.surfaces[0];
        Assert.Equal(new[] { "0 1 3", "4 1 3", "1 2 4" }, grid.triangles.Select(t => t.v1 + " " + t.v2 + " " + t.v3));
        var corner = ((Point)grid.trianglePoints[4]).point;
        Assert.Equal(new[] { 5.0, 12, 22, 5 }, new[] { grid.trianglePoints.Count, corner.x, corner.y, corner.z });
    }

    [Fact]
    public void APointGroupWithoutASymbolTextureIsDropped()
    {
        // A point feature whose render info names a material but no symbol texture is expected to
        // leave no group, material or point feature.
        Harness.Model("<feature id='N00000009000000000001001' type='Sign'><render Material='Sign'/><multi><point x='1' y='2' z='3'/></multi></feature>");
        var model = Harness.Build();

        int infoIndex = 0, groupIndex = 0;
        string material = "";
        Assert.Empty(model.groups);
        Assert.Null(model.getNextMaterial());
        Assert.Null(model.getNextPointFeature(ref infoIndex, ref groupIndex, ref material));
    }

    [Fact]
    public void CanImportFromARunningNovapointNoOlderThanTheBuildThatMaterialMapNames()
    {
        Harness.Reset();
        // With no process named NovapointBase running, import must be refused.
        Assert.False(Controller.Controller.CanImportFromNovapoint());

        var exe = Path.Combine(Harness.Folder, "NovapointBase");
        // A copy of sleep named NovapointBase stands in for a running Novapoint for 60 seconds.
        File.Copy("/bin/sleep", exe, true);
        using (var novapoint = Process.Start(exe, "60"))
        {
            try
            {
                Assert.True(Controller.Controller.CanImportFromNovapoint());
                // Each Reset puts the private nConfigFileBuildPart back to -1 and deletes the old
                // map copy before a new map is written. An empty map or no map allows import, but
                // a map naming build part 5 refuses it for this process.
                Harness.Reset();
                Harness.MaterialMap("<VM-MAP/>");
                Assert.True(Controller.Controller.CanImportFromNovapoint());
                Harness.Reset();
                Harness.MaterialMap("<VM-MAP><NovapointBuildPartVersion>5</NovapointBuildPartVersion></VM-MAP>");
                Assert.False(Controller.Controller.CanImportFromNovapoint());
            }
            finally
            {
                // The sleep process is killed even when an assertion fails, so it does not outlive
                // the test.
                novapoint.Kill();
            }
        }
    }
}
