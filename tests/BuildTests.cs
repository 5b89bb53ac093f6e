using System;
using System.IO;
using System.Linq;
using NovapointPlugin;
using PluginReader;
using Xunit;

public class BuildTests
{
    [Fact]
    public void BuildReadsTheWholeTaskAndMakesMeshesOfSurfacesThatMaterialMapDoesNotList()
    {
        Harness.Reset();
        Harness.MaterialMap("<VM-MAP><surfacetype id='105'>Road surface</surfacetype></VM-MAP>");
        var model = Harness.Build("Roads/Road A");

        Assert.Equal(new[] { "Road surface" }, model.surfaces.Select(s => s.FeatureTypeName));
        Assert.Equal(new[] { "Existing terrain", "Wall", "Bridge deck", "Bridge deck", "Terrain grid" }, model.meshes3d.Select(s => s.FeatureTypeName));
        Assert.Equal(new[] { 1, 2, 1, 1, 4 }, model.meshes3d.Select(s => s.triangles.Count));
        Assert.Equal(new[] { "Kerb 13", "Centerline 3", "Fence 2" }, model.breaklines.Select(b => b.FeatureTypeName + " " + b.points.Count));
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
        var texture = Path.Combine(Harness.Folder, "sample-model.xml");
        Harness.Model(Harness.Tin("N00000005000000000001001", "Red", "<render Material='Red' Color='80FF0000' Texture='" + texture + "'/>"));
        var model = Harness.Build();

        var mat = model.getNextMaterial();
        Assert.Equal(new[] { "Red", texture }, new[] { mat.name, mat.texture });
        Assert.Equal(new[] { 1f, 0f, 0f, 1f - 128f / 255f }, new[] { mat.diffuse.r, mat.diffuse.g, mat.diffuse.b, mat.transparency });
        Assert.Equal("Red", model.groups.Single().materialName);
    }

    [Fact]
    public void ARenderValueThatCannotBeReadFailsTheBuild()
    {
        Harness.Model(Harness.Tin("N00000005000000000001001", "Red", "<render Material='Red' Color='NOTACOLR'/>"));
        Func<string> message = null;
        Harness.OnUi(() =>
        {
            message = Harness.WhenMessageBox();
            Assert.False(PresenterDesign3D.setConfiguration("Filename;Work", true));
        });
        Assert.Equal("Failed to get appearance of 'Red'", message());
        Assert.Equal("Could not read task 'Work'", PresenterDesign3D.LastErrorMessage);
    }
}
