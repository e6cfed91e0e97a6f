/*
 * Tests PropertySaveNames: choosing a free base name, explaining why a name can't be used, and
 * giving each base its own saved name.
 */
using Xunit;

namespace BaseBuilder.Tests;

public class PropertySaveNamesTests
{
    [Fact]
    public void FreeBaseNameNumbersPastTakenAndDeviceNames()
    {
        // Names are trimmed and compared regardless of case and a trailing dot, so home and HOME
        // 2. are taken and the result is Home 3.
        Assert.Equal("Home 3", PropertySaveNames.FreeBaseName(" Home ", ["home", "HOME 2."]));
        // con is refused as a device name, so the number goes before the extension.
        Assert.Equal("con 2.base", PropertySaveNames.FreeBaseName("con.base", []));
        Assert.Equal(PropertySaveNames.Unnamed, PropertySaveNames.FreeBaseName(" ", []));
        // The 40-character name is cut to 32, which is taken. It is then cut to 30 so that adding
        // " 2" keeps it at 32.
        Assert.Equal(new string('a', 30) + " 2", PropertySaveNames.FreeBaseName(new string('a', 40), [new string('a', 32)]));
    }

    [Fact]
    public void NameProblemNamesTheGameClashFirst()
    {
        Assert.StartsWith("The game already", PropertySaveNames.NameProblem("Motel", ["motel"], ["MOTEL"]));
        Assert.StartsWith("Another base", PropertySaveNames.NameProblem("Shed.", ["shed"], []));
        Assert.StartsWith("That name can't", PropertySaveNames.NameProblem("lpt1", [], []));
        Assert.Null(PropertySaveNames.NameProblem("Shed", [], []));
    }

    /// <summary>
    /// Because shed is already taken, ids a and b get (2) and (3) in id order. The repeated id c
    /// keeps its first name.
    /// </summary>
    [Fact]
    public void UniqueGivesEachBaseItsOwnSavedName() =>
        Assert.Equal(new Dictionary<string, string> { ["a"] = "Shed (2)", ["b"] = "Shed (3)", ["c"] = "Barn" },
            PropertySaveNames.Unique([("b", "Shed"), ("a", "Shed"), ("c", "Barn"), ("c", "Other")], ["shed"]));
}
