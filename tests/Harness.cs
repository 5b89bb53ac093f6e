using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using NovapointPlugin;
using PluginReader;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// What the modeler and Novapoint do around the plug-in in the tests: its static state, the model file
// that the Novapoint stand-in serves, the materialmap.xml beside the plug-in, and a user at its windows.
static class Harness
{
    public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    static readonly string pluginFolder = Path.GetDirectoryName(typeof(PresenterDesign3D).Assembly.Location);

    // puts materialmap.xml where the plug-in looks: File.Exists takes its Windows path for a file in the
    // parent folder, XmlDocument.Load for one in the plug-in's folder
    public static void MaterialMap(string xml)
    {
        File.WriteAllText(pluginFolder + "\\materialmap.xml", xml);
        File.WriteAllText(Path.Combine(pluginFolder, "materialmap.xml"), xml);
    }

    public static void Reset(string model = "sample-model.xml")
    {
        // Every piece of the plug-in's static state is replaced, so no test sees what an earlier
        // one left behind.
        PresenterDesign3D.currentConfig = new DcmConfiguration();
        PresenterDesign3D.models.Clear();
        PresenterDesign3D.lastSelectedModel = null;
        PresenterDesign3D.LastErrorMessage = null;
        ModelerServices.getMaterialList = () => new List<string> { "Default", "Concrete" };
        // -1 makes the Controller read the build part from materialmap.xml again instead of
        // keeping an earlier value.
        typeof(Controller.Controller).GetField("nConfigFileBuildPart", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
        File.Delete(pluginFolder + "\\materialmap.xml");
        Environment.SetEnvironmentVariable("NOVAPOINT_MODEL", model == null ? null : Path.Combine(Folder, model));
    }

    // a model whose first task, Work, holds these features
    public static void Model(string features)
    {
        WriteModel(features);
        Reset("test-model.xml");
    }

    public static void WriteModel(string features)
    {
        File.WriteAllText(Path.Combine(Folder, "test-model.xml"),
            "<model name='M' binder='B'><task name='Work' guid='g1'>" + features + "</task><task name='Other' guid='g2'/></model>");
    }

    /// <summary>
    /// The z argument applies only to the first vertex; the other two stay at 0.
    /// </summary>
    public static string Tin(string id, string type, string render = "", string z = "0")
    {
        return "<feature id='" + id + "' type='" + type + "'>" + render + "<multi><tin indexes='0 1 2'><vertex x='0' y='0' z='" + z
            + "'/><vertex x='1' y='0' z='0'/><vertex x='0' y='1' z='0'/></tin></multi></feature>";
    }

    // builds with this configuration, as the modeler does, and answers the model that it hands over
    public static PresenterDesign3D Build(string config = "Filename;Work")
    {
        PresenterDesign3D model = null;
        OnUi(() =>
        {
            // The plug-in's last error becomes the assertion message, so a failed build shows its
            // reason.
            Xunit.Assert.True(PresenterDesign3D.setConfiguration(config, true), PresenterDesign3D.LastErrorMessage);
            model = PresenterDesign3D.lastSelectedModel;
        });
        return model;
    }

    // the modeler's UI thread: Mono's WinForms posts the BackgroundWorker's completion to the first
    // thread that made a control, so every test's windows open on this one thread
    static readonly Control ui = StartUi();

    static Control StartUi()
    {
        Control control = null;
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            control = new Control();
            // CreateControl makes the handle before ready is set, so BeginInvoke from other
            // threads has a target.
            control.CreateControl();
            ready.Set();
            Application.Run();
        });
        // WinForms needs an STA thread. Making it a background thread keeps its endless
        // Application.Run from holding the test process open.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
        return control;
    }

    // runs the body on the UI thread and fails when a window stays open
    public static void OnUi(Action body)
    {
        Exception error = null;
        var done = new ManualResetEvent(false);
        ui.BeginInvoke(new Action(() =>
        {
            try { body(); }
            catch (Exception e) { error = e; }
            done.Set();
        }));
        // When<T> actions run from timers on the UI thread, so a window that no action closes
        // blocks body until this 90-second limit.
        if (!done.WaitOne(TimeSpan.FromSeconds(90)))
            throw new TimeoutException("a window stayed open");
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    // acts on the next window of this type that opens, as a user would
    public static void When<T>(Action<T> act, string typeName = null) where T : Form
    {
        // A WinForms timer ticks on the UI thread, including inside a dialog's modal loop, which
        // is how the action reaches a window while ShowDialog is waiting.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // Only a shown window counts. typeName picks out a class that T cannot name, such as
            // Mono's MessageBoxForm.
            var form = Application.OpenForms.Cast<Form>().ToList().OfType<T>().FirstOrDefault(f => f.Visible && (typeName == null || f.GetType().Name == typeName));
            if (form == null)
                return;
            // Stopped before act, since act may open a modal loop in which this timer would tick
            // again and act twice.
            timer.Stop();
            act(form);
        };
        timer.Start();
    }

    // closes the next message box and answers its text
    public static Func<string> WhenMessageBox()
    {
        string text = null;
        When<Form>(form =>
        {
            // The text comes from a private field of Mono's message box, so this depends on that
            // field's name.
            text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            form.Invoke(new Action(form.Close));
        }, "MessageBoxForm");
        return () => text;
    }

    public static T Get<T>(object o, string field)
    {
        // GetField gives null for a wrong name, so a typo fails here with NullReferenceException.
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    public static void Click(Form form, string button)
    {
        ((Button)form.Controls.Find(button, true)[0]).PerformClick();
    }
}
