/*
 * Round-trips objects through GenericsSerializer. A DcmConfiguration goes through files,
 * XmlDocument nodes, text and a second XML format, and a small Settings class goes through strings
 * to check how enums, colours, floats and lists are written and read back. Text flattens a
 * configuration to one string so each loaded copy can be compared with the original.
 * SavedConfiguration writes a configuration to the same file name in the harness folder each time
 * it is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using NovapointPlugin;
using VdcModuleCommon;
using Xunit;

public class SerializerTests
{
    /// <summary>
    /// Holds one field of each kind tested below; cached and transient carry the two attributes
    /// that keep a field out of the XML.
    /// </summary>
    public class Settings
    {
        public CUT_MODE mode;
        public Color color;
        public float scale;
        public List<string> tags = new List<string>();
        public List<CUT_MODE> modes = new List<CUT_MODE>();
        [NoSerialize]
        public int cached;
        [NonSerialized]
        public int transient;
    }

    static string Text(object o)
    {
        var c = (DcmConfiguration)o;
        // Groups are joined through their own ToString, so the comparison sees only what that
        // returns.
        return c.Filename + "|" + c.Description + "|" + c.MainGroup + "|" + c.SupportsCutMode + "|" + string.Join(",", c.groups);
    }

    static string SavedConfiguration(DcmConfiguration config)
    {
        var file = Path.Combine(Harness.Folder, "config.xml");
        GenericsSerializer.SaveXml(file, config);
        return file;
    }

    [Fact]
    public void AnObjectGoesToXmlAndTextAndBack()
    {
        var config = new DcmConfiguration { Filename = "Roads/Road A", Description = "Road A", MainGroup = "Riverside/Roads/Road A", SupportsCutMode = false };
        config.groups.Add(new MgdPluginGroup("Kerb", "Concrete", CUT_MODE.CUT, GROUP_TYPE.BREAKLINE, false, 0));
        config.groups.Add(new MgdPluginGroup("Lamp", "Lamp", CUT_MODE.NO_CUT, GROUP_TYPE.POINT, true, 0));
        var expected = Text(config);

        var file = SavedConfiguration(config);
        Assert.Equal(expected, Text(GenericsSerializer.LoadXml(file, typeof(DcmConfiguration))));
        object loaded = null;
        string error = null;
        Assert.True(GenericsSerializer.TryToLoadXml(file, typeof(DcmConfiguration), ref loaded, ref error));
        Assert.Equal(expected, Text(loaded));
        var doc = new XmlDocument();
        doc.Load(file);
        Assert.Equal(expected, Text(GenericsSerializer.LoadXmlFromXml(doc, typeof(DcmConfiguration))));

        var node = new XmlDocument();
        node.AppendChild(node.CreateElement("root"));
        GenericsSerializer.SaveXmlNode(node.DocumentElement, config);
        // SaveXmlNode appends the object as a child of the given element, so loading starts at
        // FirstChild.
        Assert.Equal(expected, Text(GenericsSerializer.LoadXmlNode(node.DocumentElement.FirstChild, typeof(DcmConfiguration))));

        // SPrint renders fields as name, space, colon, space, value, followed by a comma.
        Assert.Contains("Filename : Roads/Road A,", GenericsSerializer.SPrint(config));

        // SaveXml2 overwrites the same file in the second format, which LoadXml2 then reads back.
        GenericsSerializer.SaveXml2(file, config);
        Assert.Equal(expected, Text(GenericsSerializer.LoadXml2(file, typeof(DcmConfiguration))));
    }

    [Fact]
    public void EnumsColoursFloatsWithACommaAndListsComeBackAndMarkedFieldsAreLeftOut()
    {
        var xml = GenericsSerializer.ToXmlString(new Settings
        {
            mode = CUT_MODE.WELD, color = Color.FromArgb(0x80, 1, 2, 0xff), scale = 2.5f, tags = { "a", "b" }, modes = { CUT_MODE.CUT }, cached = 1, transient = 2
        });
        // Enums are written by name, the colour as alpha, red, green and blue in hex, and floats
        // with a decimal point.
        Assert.Contains("mode=\"WELD\" color=\"800102ff\" scale=\"2.5\"", xml);
        Assert.DoesNotContain("cached", xml);
        Assert.DoesNotContain("transient", xml);

        // Reading accepts a lower-case enum name and a comma as the decimal separator.
        var loaded = (Settings)GenericsSerializer.FromXmlString(xml.Replace("WELD", "weld").Replace("2.5", "2,5"), typeof(Settings));
        Assert.Equal(CUT_MODE.WELD, loaded.mode);
        Assert.Equal(Color.FromArgb(0x80, 1, 2, 0xff), loaded.color);
        Assert.Equal(2.5f, loaded.scale);
        Assert.Equal(new[] { "a", "b" }, loaded.tags);
        Assert.Equal(CUT_MODE.CUT, loaded.modes.Single());
        // Fields left out of the XML keep their default of 0.
        Assert.Equal(new[] { 0, 0 }, new[] { loaded.cached, loaded.transient });

        var doc = new XmlDocument();
        doc.LoadXml(xml);
        // Loading into the existing object leaves tags with two entries rather than appending a
        // second copy.
        GenericsSerializer.LoadXmlNode(doc.DocumentElement, typeof(Settings), loaded);
        Assert.Equal(new[] { "a", "b" }, loaded.tags);
    }

    [Fact]
    public void TryToLoadXmlRefusesAFileOfAnotherType()
    {
        var file = SavedConfiguration(new DcmConfiguration());
        object loaded = null;
        string error = null;
        // The file holds a DcmConfiguration, so asking for MgdPluginGroup fails and the error
        // names both types.
        Assert.False(GenericsSerializer.TryToLoadXml(file, typeof(MgdPluginGroup), ref loaded, ref error));
        Assert.StartsWith("Trying to load structure 'DcmConfiguration' as 'MgdPluginGroup'", error);
    }
}
