using System.Linq;
using NovapointPlugin;
using PluginReader;
using Xunit;

public class ConfigureTests
{
    [Fact]
    public void ConfigureReadsTheChosenTaskIntoTheConfiguration()
    {
        Harness.Reset();
        Harness.OnUi(() =>
        {
            Harness.When<ReadDCMProgressBarForm>(f => Harness.Click(f, "btnRead"));
            Harness.When<Controller.Dialog>(d => Harness.Click(d, "btnOk"));
            Assert.True(PresenterDesign3D.ConfigDialog());
        });

        var config = PresenterDesign3D.getConfiguration();
        Assert.StartsWith("Filename;Roads/Road A|Main group;Riverside/Riverside/Roads/Road A|Description;Roads/Road A|GroupData;", config);
        Assert.Equal("Bridge deck Concrete SOLID, Centerline Paint BREAKLINE, Existing terrain Grass SURFACE, Fence Default BREAKLINE, "
            + "Kerb Concrete BREAKLINE, Label Paint OTHER_GROUP, Lamp_lamp Lamp POINT, Parking Gravel SURFACE, Road surface Asphalt SURFACE, "
            + "Terrain grid Grass SURFACE, Wall Brick SOLID",
            string.Join(", ", PresenterDesign3D.currentConfig.groups.Select(g => g.name + " " + g.materialName + " " + g.type)));
        Assert.Contains("_name=\"Wall\" DrawOrder=\"0\" _materialName=\"Brick\" _cutMode=\"NO_CUT\" _type=\"SOLID\" _selected=\"True\"", config);
    }

    [Fact]
    public void TheGroupDialogGivesEachGroupTypeBackAsItWentIn()
    {
        Harness.Reset();
        var model = Harness.Build("Roads/Road A");
        var types = model.groups.OrderBy(g => g.name).Select(g => g.name + " " + g.type).ToList();
        Assert.Contains("Parking AREAS", types);
        Assert.Contains("Wall SOLID", types);

        Harness.OnUi(() =>
        {
            Harness.When<Controller.Dialog>(d => Harness.Click(d, "btnOk"));
            Assert.True(PresenterDesign3D.ConfigDialog());
        });
        Assert.Equal(types, PresenterDesign3D.currentConfig.groups.OrderBy(g => g.name).Select(g => g.name + " " + g.type));
    }
}
