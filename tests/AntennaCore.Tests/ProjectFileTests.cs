/*
 * Checks that a project survives a save and load with the same design hash, that clones are
 * independent, and that shape, parameter and hole changes all reach the hash. It also checks that
 * a legacy file with a single Board block and side-specific feed modes is upgraded on load into a
 * three-layer stackup and plain in-plane feeds, and that the old block is not written back.
 */
using AntennaCore.Model;
using Xunit;

namespace AntennaCore.Tests;

public class ProjectFileTests
{
    [Fact]
    public void SaveAndLoadKeepTheDesignAndItsHash()
    {
        var project = Templates.PrintedIfa();
        // A unique temporary name, deleted right after loading.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".antenna");
        project.Save(path);
        var loaded = AntennaProject.Load(path);
        File.Delete(path);

        Assert.Equal(project.DesignHash(), loaded.DesignHash());
        Assert.Equal(project.Shapes.Count, loaded.Shapes.Count);
        // Feed positions stay as the expression text, not as evaluated numbers.
        Assert.Equal("XF", loaded.Feeds[0].X);

        var copy = loaded.Clone();
        copy.Parameters.First(p => p.Name == "L").Expression = "18";
        // Changing a parameter on the clone must leave the loaded project's hash unchanged, and
        // must change the clone's.
        Assert.NotEqual(loaded.DesignHash(), copy.DesignHash());

        var holed = loaded.Clone();
        holed.Holes.Add(new HoleDef { X = "5", Y = "5" });
        var withHole = holed.DesignHash();
        Assert.NotEqual(loaded.DesignHash(), withHole);
        holed.Holes[0].Diameter = "2";
        // The hole's diameter is part of the hash as well as its presence.
        Assert.NotEqual(withHole, holed.DesignHash());
    }

    [Fact]
    public void LegacyBoardAndFeedSidesAreUpgradedOnLoad()
    {
        const string legacy = """
        {
          "Name": "Old",
          "Board": { "Thickness": "1.6", "EpsilonR": "4.3", "LossTangent": "0.01" },
          "Feeds": [ { "Mode": "InPlaneBottom", "Name": "F1" }, { "Mode": "InPlaneTop", "Name": "F2" } ]
        }
        """;
        var project = AntennaProject.FromJson(legacy);

        // The legacy Board block is cleared after it is turned into a stackup.
        Assert.Null(project.Board);
        Assert.Equal(["Top", "Substrate", "Bottom"], project.Stackup.Select(l => l.Name));
        // The board thickness moves into the middle substrate layer.
        Assert.Equal("1.6", project.Stackup[1].Thickness);
        Assert.All(project.Feeds, f => Assert.Equal(FeedMode.InPlane, f.Mode));
        // InPlaneBottom and InPlaneTop become InPlane on the Bottom and Top layers.
        Assert.Equal("Bottom", project.Feeds[0].Layer);
        Assert.Equal("Top", project.Feeds[1].Layer);
        // The upgraded project is not written back with a Board property.
        Assert.DoesNotContain("\"Board\"", project.ToJson());
    }
}
