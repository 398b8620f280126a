/*
 * Tests the helpers used when one tool talks to or starts another: ToolMessage turns messages into
 * text and back, ToolArgs takes a send block out of the argument list, and ToolLauncher builds the
 * arguments for starting a tool again. It also covers reading the tool table and
 * PackageFilesCheck, which compares the files in a folder with a manifest of SHA-256 hashes.
 */
using System.Security.Cryptography;

public sealed class ToolsTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("axi-tools-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Covers both a message built with the constructor and one built by Send.
    /// </summary>
    public static TheoryData<ToolMessage> Messages => new()
    {
        new ToolMessage("shot-unsaved", @"C:\temp\c.png", null, "d.png", false, null) { Action = "copied" },
        ToolMessage.Send(["a.png", "b.axb"]),
    };

    [Theory, MemberData(nameof(Messages))]
    public void MessageComesBackUnchanged(ToolMessage message)
    {
        var back = ToolMessage.Read(message.Write());
        Assert.NotNull(back);
        // Record equality compares arrays by reference, so Paths is set to null on both sides and
        // then compared as a sequence on the next line.
        Assert.Equal(message with { Paths = null }, back! with { Paths = null });
        Assert.Equal(message.Paths, back.Paths);
        Assert.Equal(message.IsSend, back.IsSend);
    }

    /// <summary>
    /// Text that is not valid JSON gives null, not an exception.
    /// </summary>
    [Fact]
    public void UnreadableLineIsNoMessage() => Assert.Null(ToolMessage.Read("{not json"));

    [Fact]
    public void SendBlockIsTakenOut()
    {
        List<string> args = ["--frame", "1,2,3,4", "--send", "a.png", "b.png", "--end", "--tray"];
        Assert.Equal(["a.png", "b.png"], ToolArgs.TakeSend(args));
        // The block from --send through --end is cut out of the list in place, and the arguments
        // around it are kept in order.
        Assert.Equal(["--frame", "1,2,3,4", "--tray"], args);
    }

    [Fact]
    public void SendBlockRunsToTheEndWithoutEndWord()
    {
        List<string> args = ["--send", "a.png"];
        Assert.Equal(["a.png"], ToolArgs.TakeSend(args));
        // Without --end, the block runs to the end of the list.
        Assert.Empty(args);
    }

    [Fact]
    public void NoSendBlockLeavesArguments()
    {
        List<string> args = ["--shot", "a.png"];
        Assert.Null(ToolArgs.TakeSend(args));
        // When there is no send block the list is left untouched.
        Assert.Equal(2, args.Count);
    }

    [Fact]
    public void ReopenArgumentsCarryTheMessage()
    {
        // Send messages put their block first and close it with --end, and the frame follows it.
        Assert.Equal(["--send", "a.png", "--end", "--frame", "1,2,3,4"], ToolLauncher.ArgsFor(ToolMessage.Send(["a.png"]) with { Frame = "1,2,3,4" }));
        Assert.Equal(["--shot", "b.png"], ToolLauncher.ArgsFor(new ToolMessage("shot-taken", "b.png", null, null, true, null)));
        // A plain activate message needs no arguments.
        Assert.Empty(ToolLauncher.ArgsFor(ToolMessage.Activate));
    }

    [Fact]
    public void ToolTableReadsTheListBesideAxi()
    {
        string file = Path.Combine(_dir, "tools.txt");
        File.WriteAllLines(file, ["axr\tAX 녹화\tAXR.exe", "broken line"]);
        var tools = ToolTable.Load(file);
        // The malformed line is skipped, and "axi" is listed first even though the file does not
        // name it.
        Assert.Equal(["axi", "axr"], tools.Select(t => t.Id));
    }

    string Package()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "lib"));
        File.WriteAllText(Path.Combine(_dir, "AXI.exe"), "exe");
        File.WriteAllText(Path.Combine(_dir, "lib", "a.dll"), "dll");
        // Each manifest line is a lowercase hex SHA-256 hash, two spaces, then the path with
        // forward slashes.
        File.WriteAllLines(Path.Combine(_dir, PackageFilesCheck.Manifest), new[] { "AXI.exe", "lib/a.dll" }.Select(name =>
            Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(_dir, name)))).ToLowerInvariant() + "  " + name));
        return _dir;
    }

    [Fact]
    public void GoodPackagePasses() => Assert.Equal(PackageFilesCheck.Ok, PackageFilesCheck.Run(Package(), false));

    [Fact]
    public void MissingFileFails()
    {
        string folder = Package();
        File.Delete(Path.Combine(folder, "lib", "a.dll"));
        Assert.Equal(PackageFilesCheck.Missing, PackageFilesCheck.Run(folder, false));
    }

    [Fact]
    public void ChangedFileFails()
    {
        string folder = Package();
        File.WriteAllText(Path.Combine(folder, "AXI.exe"), "changed");
        Assert.Equal(PackageFilesCheck.Changed, PackageFilesCheck.Run(folder, false));
    }

    [Fact]
    public void ExtraFileFailsOnlyBeforeInstall()
    {
        string folder = Package();
        File.WriteAllText(Path.Combine(folder, "sq.version"), "1");
        Assert.Equal(PackageFilesCheck.Extra, PackageFilesCheck.Run(folder, false));
        // With the second argument true, a file not in the manifest is allowed; with false, the
        // same file fails the check.
        Assert.Equal(PackageFilesCheck.Ok, PackageFilesCheck.Run(folder, true));
    }

    [Fact]
    public void NoManifestFails() =>
        Assert.Equal(PackageFilesCheck.NoManifest, PackageFilesCheck.Run(_dir, false));
}
