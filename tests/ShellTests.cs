/*
 * Tests LayoutStore, which keeps named panel layouts as one file each under a folder and tags
 * exported files with a product name. Names are checked by NameProblem before saving, import asks
 * a callback before overwriting, and files from another product or with a malformed tag are
 * refused.
 */
using System.Text.Json.Nodes;
using EVRARO;

namespace Axi.Tests;

public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own root, so stores in different tests never share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "axi-layouts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Each store uses the same product name but its own subfolder under the root.
    /// </summary>
    private LayoutStore Store(string name) => new("peltavia", Path.Combine(_root, name));

    private static JsonObject Panels(double side) => new() { ["sideOpen"] = true, ["sideWidth"] = side };

    [Theory]
    [InlineData("   ")]
    [InlineData("a/b")]
    [InlineData("CON")]
    [InlineData("trailing.")]
    public void NameProblemRejectsNamesWindowsCannotKeep(string name) => Assert.NotNull(LayoutStore.NameProblem(name));

    [Fact]
    public void NameProblemRejectsLongNames() => Assert.NotNull(LayoutStore.NameProblem(new string('x', 61)));

    [Fact]
    public void NameProblemAcceptsPlainName() => Assert.Null(LayoutStore.NameProblem("My Layout 2"));

    [Fact]
    public void SaveRejectsBadName() => Assert.Throws<ArgumentException>(() => Store("a").Save("a|b", Panels(1)));

    [Fact]
    public void SaveThenLoadGivesThePanelsBack()
    {
        var store = Store("a");
        store.Save("Wide", Panels(320));

        Assert.Equal(["Wide"], store.Names());
        Assert.True(store.Exists("Wide"));
        Assert.Equal(320, (double)store.Load("Wide")!["sideWidth"]!);
    }

    [Fact]
    public void LoadOfMissingOrBrokenFileIsNull()
    {
        var store = Store("a");
        Assert.Null(store.Load("None"));
        Directory.CreateDirectory(Path.Combine(_root, "a"));
        File.WriteAllText(Path.Combine(_root, "a", "Broken.axlayout"), "{ not json");
        // A stored file that does not parse is read as missing.
        Assert.Null(store.Load("Broken"));
    }

    [Fact]
    public void ExportThenImportIntoEmptyStore()
    {
        var file = Path.Combine(_root, "out.axlayout");
        Directory.CreateDirectory(_root);
        Store("a").Export(file, "Shared", Panels(300));

        var other = Store("b");
        // The store is empty, so the overwrite question is never asked; the callback throws to
        // prove that.
        var name = other.Import(file, _ => throw new InvalidOperationException("물을 일이 없다"));

        Assert.Equal("Shared", name);
        Assert.Equal(300, (double)other.Load("Shared")!["sideWidth"]!);
    }

    [Fact]
    public void ImportOntoExistingNameAnsweredNoKeepsTheOld()
    {
        var file = Path.Combine(_root, "out.axlayout");
        Directory.CreateDirectory(_root);
        var store = Store("a");
        store.Save("Same", Panels(200));
        store.Export(file, "Same", Panels(400));

        string? asked = null;
        var name = store.Import(file, existing => { asked = existing; return false; });

        // Answering no cancels the import, and the old layout with width 200 stays.
        Assert.Null(name);
        Assert.Equal("Same", asked);
        Assert.Equal(200, (double)store.Load("Same")!["sideWidth"]!);
    }

    [Fact]
    public void ImportOfOtherProductsFileFails()
    {
        var file = Path.Combine(_root, "out.axlayout");
        Directory.CreateDirectory(_root);
        new LayoutStore("other", Path.Combine(_root, "x")).Export(file, "Foreign", Panels(1));

        // A file exported under another product name is refused.
        Assert.Throws<InvalidDataException>(() => Store("a").Import(file, _ => true));
        File.WriteAllText(file, "{\"product\": 1, \"panels\": {}}");
        // A product value that is not a string is refused too.
        Assert.Throws<InvalidDataException>(() => Store("a").Import(file, _ => true));
    }

    [Fact]
    public void RemoveAllLeavesNoNames()
    {
        var store = Store("a");
        store.Save("One", Panels(1));
        store.Save("Two", Panels(2));
        store.Remove("One");
        Assert.Equal(["Two"], store.Names());
        store.RemoveAll();
        Assert.Empty(store.Names());
    }
}
