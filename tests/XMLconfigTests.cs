/*
 * Tests reading, writing, deleting, listing and saving options against a small config written
 * fresh for each test. The config is a root holding "name" and a "server" section with host and
 * port. Section paths use "/" between levels, and an empty path means the root itself.
 */
using System;
using System.IO;
using XMLconfigLib;
using Xunit;

public class XMLconfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string _file;

    public XMLconfigTests()
    {
        _file = Path.Combine(_dir, "config.xml");
        File.WriteAllText(_file, "<config><name>tftp</name><server><host>localhost</host><port>69</port></server></config>");
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void readsValues()
    {
        XMLconfig config = new XMLconfig(_file);
        Assert.Equal("tftp", config.getValue("name"));
        Assert.Equal("69", config.getValue("server", "port"));
        // A section given to the constructor makes one-argument reads relative to that section.
        Assert.Equal("localhost", new XMLconfig(_file, "server").getValue("host"));

        Exception e = Assert.Throws<Exception>(() => config.getValue("server", "missing"));
        Assert.Equal("Can't LOAD config option: server/missing", e.Message);
    }

    [Fact]
    public void writesValues()
    {
        XMLconfig config = new XMLconfig(_file);
        config.setValue("server", "port", "6969");
        config.setValue("newsec", "k", "v");
        // setValue updates an existing option and creates missing sections, here both levels of
        // net/tftp.
        config.setValue("net/tftp", "timeout", "5");

        Assert.Equal("6969", config.getValue("server", "port"));
        Assert.Equal("v", config.getValue("newsec", "k"));
        Assert.Equal("5", config.getValue("net/tftp", "timeout"));
        // addValue throws when the option already exists, and updateValue throws when it is
        // missing; setValue does either.
        Assert.Throws<Exception>(() => config.addValue("server", "host", "other"));
        Assert.Throws<Exception>(() => config.updateValue("server", "missing", "x"));
    }

    [Fact]
    public void deletesNodes()
    {
        XMLconfig config = new XMLconfig(_file);
        // With one argument deleteNode removes a child of the root; with two it removes an option
        // inside a section.
        config.deleteNode("name");
        config.deleteNode("server", "port");

        Assert.Equal(new[] { "server" }, config.getNodeList("", XMLconfig.SortDirection.Unsorted));
        Assert.Equal(new[] { "host" }, config.getNodeList("server", XMLconfig.SortDirection.Unsorted));
        Assert.Throws<Exception>(() => config.deleteNode("name"));
    }

    [Fact]
    public void listsNodes()
    {
        XMLconfig config = new XMLconfig(_file);
        config.addValue("", "alpha", "1");

        Assert.Equal(new[] { "alpha", "name", "server" }, config.getNodeList("", XMLconfig.SortDirection.Ascending));
        Assert.Equal(new[] { "server", "name", "alpha" }, config.getNodeList("", XMLconfig.SortDirection.Descending));
        // Unsorted keeps document order, so the added alpha comes last; an unknown path gives null
        // rather than an empty list.
        Assert.Equal(new[] { "name", "server", "alpha" }, config.getNodeList("", XMLconfig.SortDirection.Unsorted));
        Assert.Null(config.getNodeList("missing", XMLconfig.SortDirection.Ascending));
    }

    [Fact]
    public void savesFiles()
    {
        XMLconfig config = new XMLconfig(_file);
        config.setValue("net/tftp", "timeout", "5");
        // Without an argument saveFile writes back to the loaded file; with a path it writes
        // there. The reloads below read both copies from disk.
        config.saveFile();
        config.saveFile(Path.Combine(_dir, "copy.xml"));

        Assert.Equal("5", new XMLconfig(_file).getValue("net/tftp", "timeout"));
        Assert.Equal("5", new XMLconfig(Path.Combine(_dir, "copy.xml")).getValue("net/tftp", "timeout"));
        // A config made without a file has nowhere to save, and an empty path is rejected as well.
        Assert.Throws<Exception>(() => new XMLconfig().saveFile());
        Assert.Throws<Exception>(() => config.saveFile(""));
    }
}
