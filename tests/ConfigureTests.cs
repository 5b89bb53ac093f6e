/*
 * Tests that drive the plug-in's configuration windows as a user would. Harness.When handlers are
 * registered before ConfigDialog opens the modal ReadDCMProgressBarForm and Controller.Dialog, and
 * a timer inside the modal loop finds these forms and clicks their buttons. The tests then check
 * the configuration text from getConfiguration and the groups in currentConfig. They also cover a
 * text round trip without a build, the F1 help file, and the errors shown when Novapoint or a task
 * can't be read.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NovapointPlugin;
using PluginReader;
using Xunit;

public class ConfigureTests
{
    [Fact]
    public void ConfigureReadsTheChosenTaskIntoTheConfiguration()
    {
        Harness.Reset();
        Exception progressError = null;
        Harness.OnUi(() =>
        {
            Harness.When<ReadDCMProgressBarForm>(f =>
            {
                // Cross-thread checks are switched on only while SetProgressVal is called from a
                // worker thread. The call must not touch the form directly from there.
                Control.CheckForIllegalCrossThreadCalls = true;
                var worker = new Thread(() =>
                {
                    try { f.SetProgressVal(0); }
                    catch (Exception e) { progressError = e; }
                });
                worker.Start();
                // The UI thread keeps pumping messages while the worker runs, so that work the
                // worker hands to the UI thread can run instead of waiting forever.
                while (worker.IsAlive)
                    Application.DoEvents();
                Control.CheckForIllegalCrossThreadCalls = false;
                Harness.Click(f, "btnRead");
            });
            Harness.When<Controller.Dialog>(d => Harness.Click(d, "btnOk"));
            Assert.True(PresenterDesign3D.ConfigDialog());
        });
        Assert.Null(progressError);

        var config = PresenterDesign3D.getConfiguration();
        // The configuration text is a '|'-separated list of "key;value" pairs, and the group data
        // follows GroupData.
        Assert.StartsWith("Filename;Roads/Road A|Main group;Riverside/Riverside/Roads/Road A|Description;Roads/Road A|GroupData;", config);
        Assert.DoesNotContain('\0', config);
        Assert.Equal("Bridge deck Concrete SOLID, Centerline Paint BREAKLINE, Existing terrain Grass SURFACE, Fence Default BREAKLINE, "
            + "Kerb Concrete BREAKLINE, Label Paint OTHER_GROUP, Lamp_lamp Lamp POINT, Parking Gravel SURFACE, Road surface Asphalt SURFACE, "
            + "Terrain grid Grass SURFACE, Wall Brick SOLID",
            string.Join(", ", PresenterDesign3D.currentConfig.groups.Select(g => g.name + " " + g.materialName + " " + g.type)));
        // Each group is also expected as attributes in the GroupData XML, here with Wall selected
        // and NO_CUT.
        Assert.Contains("_name=\"Wall\" DrawOrder=\"0\" _materialName=\"Brick\" _cutMode=\"NO_CUT\" _type=\"SOLID\" _selected=\"True\"", config);
    }

    [Fact]
    public void TheGroupDialogGivesEachGroupTypeBackAsItWentIn()
    {
        Harness.Reset();
        var model = Harness.Build("Filename;Roads/Road A");
        var types = model.groups.OrderBy(g => g.name).Select(g => g.name + " " + g.type).ToList();
        // These two are checked first so that the comparison after the dialog is sure to include
        // an AREAS group and a SOLID group.
        Assert.Contains("Parking AREAS", types);
        Assert.Contains("Wall SOLID", types);

        Harness.OnUi(() =>
        {
            Harness.When<Controller.Dialog>(d => Harness.Click(d, "btnOk"));
            Assert.True(PresenterDesign3D.ConfigDialog());
        });
        Assert.Equal(types, PresenterDesign3D.currentConfig.groups.OrderBy(g => g.name).Select(g => g.name + " " + g.type));
    }

    static string Tins(params string[] names)
    {
        // Each name gets an id of the same length as the others, for example
        // "N00000007000000000001001" for i = 0, and a material of "M" plus the name, such as MA
        // for A.
        return string.Concat(names.Select((n, i) => Harness.Tin("N0000000" + (700 + i) + "0000000001001", n, "<render Material='M" + n + "'/>")));
    }

    static void Menu(Controller.Dialog d, string item, int column, int row, params int[] selectedRows)
    {
        var grid = Harness.Get<DataGridView>(d, "dataGridGroups");
        grid.ClearSelection();
        foreach (var r in selectedRows)
            grid.Rows[r].Selected = true;
        // The private mouseLocation is set to the cell as if it had been right-clicked, because
        // the context menu items act on that cell and on the selected rows. This relies on the
        // field keeping that name.
        typeof(Controller.Dialog).GetField("mouseLocation", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(d, new DataGridViewCellEventArgs(column, row));
        Harness.Get<ToolStripMenuItem>(d, item).PerformClick();
    }

    static void Move(Controller.Dialog d, string button, int row)
    {
        var grid = Harness.Get<DataGridView>(d, "dataGridGroups");
        // Making the row's first cell the current cell picks the row that the move buttons act on.
        grid.CurrentCell = grid.Rows[row].Cells[0];
        Harness.Click(d, button);
    }

    [Fact]
    public void TheGroupDialogEditsTheGroupsOfTheConfiguration()
    {
        Harness.Model(Tins("A", "B", "C"));
        Harness.OnUi(() =>
        {
            Harness.When<ReadDCMProgressBarForm>(f => Harness.Click(f, "btnRead"));
            Harness.When<Controller.Dialog>(d =>
            {
                // The file is rewritten with D added before the file is selected again, so the
                // grid gets a fourth row D after A, B and C.
                Harness.WriteModel(Tins("A", "B", "C", "D"));
                Harness.Click(d, "buttonFileSelect");
                Menu(d, "cntxMenuUnCheckAll", 0, 0);
                // Rows 0 and 1 (A and B) are selected, so only they end up checked.
                Menu(d, "cntxMenuCheckAll", 0, 0, 0, 1);
                // Row 3's material (MD) is copied to the selected rows 1 and 2 (B and C). A keeps
                // MA.
                Menu(d, "cntxMenuSetSameMaterial", 2, 3, 1, 2);
                Harness.Get<DataTable>(d, "_dt").Rows[0]["CutMode"] = (int)CUT_MODE.WELD;
                // Row 0 was just set to WELD, and its cut mode is copied to rows 2 and 3 (C and
                // D).
                Menu(d, "cntxMenuSetSameCutMode", 3, 0, 2, 3);
                // D moves above C, giving A, B, D, C. Moving A down from row 0 then gives B, A, D,
                // C, the order that is asserted.
                Move(d, "btnMoveUp", 3);
                Move(d, "btnMoveDown", 0);
                Harness.Click(d, "btnOk");
            });
            Assert.True(PresenterDesign3D.ConfigDialog());
        });
        Assert.Equal(new[] { "B True MD NO_CUT 1", "A True MA WELD 2", "D False MD WELD 3", "C False MD WELD 3" },
            PresenterDesign3D.currentConfig.groups.Select(g => g.name + " " + g.selected + " " + g.materialName + " " + g.cutMode + " " + g.groupIndex));
    }

    [Fact]
    public void F1InTheGroupDialogStartsTheHelpFile()
    {
        Harness.Reset();
        var help = Path.Combine(Harness.Folder, "help.sh");
        // An old marker from an earlier run is deleted, so only a new launch of the script can
        // make the check pass.
        File.Delete(help + ".opened");
        File.WriteAllText(help, "#!/bin/sh\ntouch '" + help + ".opened'\n");
        Process.Start("chmod", "+x " + help).WaitForExit();
        Controller.Controller.Instance.helpFilePath = help;
        Harness.OnUi(() =>
        {
            Harness.When<ReadDCMProgressBarForm>(f => Harness.Click(f, "btnRead"));
            Harness.When<Controller.Dialog>(d =>
            {
                // The protected OnHelpRequested is invoked through reflection, as pressing F1
                // would invoke it. The script is then expected to start and create the marker.
                typeof(Control).GetMethod("OnHelpRequested", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { new HelpEventArgs(new System.Drawing.Point()) });
                Harness.Click(d, "btnCancel");
            });
            Assert.False(PresenterDesign3D.ConfigDialog());
        });
        // The script runs as a separate process, so the test waits up to 50 × 100 ms for the
        // marker.
        for (int i = 0; i < 50 && !File.Exists(help + ".opened"); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(help + ".opened"));
    }

    [Fact]
    public void AConfigurationIsKeptAsTextAndRestoredWithoutABuild()
    {
        Harness.Reset();
        var config = PresenterDesign3D.currentConfig;
        config.Filename = "Roads/Road A";
        config.MainGroup = "Riverside/Roads/Road A";
        config.Description = "Road A";
        // The & in the name checks that the group text survives being written out and read back.
        config.groups.Add(new MgdPluginGroup("Kerb & gutter", "Concrete", CUT_MODE.WELD, GROUP_TYPE.BREAKLINE, false, 3));
        var text = PresenterDesign3D.getConfiguration();
        var model = new PresenterDesign3D();
        // Reset clears the configuration and models after the text is taken. The model registered
        // under the same file name afterwards must be picked up by setConfiguration(text, false)
        // without a build.
        Harness.Reset();
        PresenterDesign3D.models.Add("Roads/Road A", model);

        Assert.True(PresenterDesign3D.setConfiguration(text, false));
        Assert.Equal(text, PresenterDesign3D.getConfiguration());
        Assert.Equal("Group Kerb & gutter (Concrete , WELD , BREAKLINE , NOT SELECTED 0)", PresenterDesign3D.currentConfig.groups.Single().ToString());
        Assert.Same(model, PresenterDesign3D.lastSelectedModel);

        // A GroupData that stops after "<DcmConfiguration" can't be parsed, so setConfiguration
        // must fail and report why.
        Assert.False(PresenterDesign3D.setConfiguration("Filename;Work|GroupData;<DcmConfiguration", false));
        Assert.StartsWith("Group data configuration is not valid: ", PresenterDesign3D.LastErrorMessage);
    }

    [Fact]
    public void ReadingFailsWhenNovapointIsNotRunningOrTheTaskIsMissing()
    {
        Harness.Reset(null);
        Harness.OnUi(() => Assert.False(PresenterDesign3D.ConfigDialog()));
        Assert.Equal("Novapoint DCM Application is not running or model is not opened", PresenterDesign3D.LastErrorMessage);

        Harness.Reset();
        Harness.OnUi(() => Assert.False(PresenterDesign3D.setConfiguration("Filename;Roads/Road C", true)));
        Assert.Equal("Could not read task 'Roads/Road C'", PresenterDesign3D.LastErrorMessage);

        Harness.Reset();
        Func<string> message = null;
        bool usable = false;
        Harness.OnUi(() =>
        {
            Harness.When<ReadDCMProgressBarForm>(f => Harness.Click(f, "btnRead"));
            Harness.When<Controller.Dialog>(d =>
            {
                // Clearing the variable while the dialog is open makes the task list request fail.
                // The dialog must show the error and stay enabled, with its progress bar hidden.
                Environment.SetEnvironmentVariable("NOVAPOINT_MODEL", null);
                message = Harness.WhenMessageBox();
                Harness.Click(d, "buttonFileSelect");
                usable = d.Enabled && !d.progressBar1.Visible;
                // Setting DialogResult closes the modal dialog so that ConfigDialog can return.
                d.DialogResult = DialogResult.Cancel;
            });
            Assert.False(PresenterDesign3D.ConfigDialog());
        });
        Assert.Equal("Error: Could not get task list from Novapoint, error code: -1", message());
        Assert.True(usable);

        Harness.Model(Harness.Tin("N00000005000000000001001", "Red"));
        Harness.OnUi(() =>
        {
            Harness.When<ReadDCMProgressBarForm>(f =>
            {
                // The model file is broken while the progress form is open, before Read is
                // clicked. The read then fails with a message starting "Error: ".
                File.WriteAllText(Path.Combine(Harness.Folder, "test-model.xml"), "<model");
                message = Harness.WhenMessageBox();
                Harness.Click(f, "btnRead");
            });
            Assert.False(PresenterDesign3D.ConfigDialog());
        });
        Assert.StartsWith("Error: ", message());
    }
}
