/*
 * Round-trips user preferences through the XML file the user service writes, reading it back with
 * XFactory. The tests check that edited values survive, that an empty key list and a missing one
 * read differently, that displayed step properties follow the user's key order, and that physics
 * needs more than its option. Each test instance gets its own temporary directory, deleted with
 * its contents on dispose.
 */
using System.Xml.Linq;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcMech.Fixtures;
using HiNC_2025_win_desktop.Environments;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests;

public class PreferenceTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("prefs").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Reads the file the way App.ConfigureServices does.</summary>
    private static UserConfig ReadBack(string path)
    {
        // UserConfig is registered before XFactory builds one from the file.
        UserConfig.Reg();
        var progress = ActionProgress<object>.FromLogger(NullLogger.Instance);
        return XFactory.GenByFile<UserConfig>(Path.GetDirectoryName(path)!, Path.GetFileName(path), progress, true);
    }

    [Fact]
    public void SavedPreferencesReadBackEqual()
    {
        string path = Path.Combine(dir, "UserConfig.xml");
        // The service is pointed at the temporary file so the save below writes there.
        var service = new UserService(NullLogger.Instance) { UserConfigPath = path };
        service.UserConfig.LanguageCode = "zh-Hant";
        service.UserConfig.GraphicCacheLowerLimitMb = 20.5;
        service.UserConfig.GraphicCacheUpperLimitMb = 800;
        service.UserConfig.DisplayedStepPresentKeyList = ["LineNo", "ToolId"];
        service.UserConfig.PlayerDivConfig.ForceCycleLineDiv = true;
        // As FixturePage does: its displayee edits the options in the preferences' config.
        new FixtureEditorDisplayee { Config = service.UserConfig.FixtureSetupDisplayeeConfig }.ShowTableBuckle = false;
        service.UserConfig.EquipmentWorkpieceSetupDisplayeeConfig.ShowProgramZeroAnchor = false;

        service.SaveUserConfig();
        // A fresh object is built from the file, not the service's own, so the asserts test what
        // the file holds.
        UserConfig read = ReadBack(path);

        Assert.Equal("zh-Hant", read.LanguageCode);
        Assert.Equal(20.5, read.GraphicCacheLowerLimitMb);
        Assert.Equal(800, read.GraphicCacheUpperLimitMb);
        Assert.Equal(["LineNo", "ToolId"], read.DisplayedStepPresentKeyList);
        Assert.True(read.PlayerDivConfig.ForceCycleLineDiv);
        Assert.False(read.FixtureSetupDisplayeeConfig.ShowTableBuckle);
        // ShowGeomAnchor and ShowFixtureBuckle were never edited and still read true, so saving
        // changed options leaves their neighbours intact.
        Assert.True(read.FixtureSetupDisplayeeConfig.ShowGeomAnchor);
        Assert.False(read.EquipmentWorkpieceSetupDisplayeeConfig.ShowProgramZeroAnchor);
        Assert.True(read.EquipmentWorkpieceSetupDisplayeeConfig.ShowFixtureBuckle);
    }

    [Fact]
    public void EmptyKeyListStaysEmptyAndMissingOneKeepsDefaults()
    {
        string empty = Path.Combine(dir, "empty.xml");
        // An element present but empty gives an empty list, while a file lacking the element keeps
        // the list a new UserConfig starts with.
        new XElement("UserConfig", new XElement("DisplayedStepPresentKeyList")).Save(empty);
        string missing = Path.Combine(dir, "missing.xml");
        new XElement("UserConfig", new XElement("LanguageCode", "en")).Save(missing);

        Assert.Empty(ReadBack(empty).DisplayedStepPresentKeyList);
        Assert.Equal(new UserConfig().DisplayedStepPresentKeyList, ReadBack(missing).DisplayedStepPresentKeyList);
    }

    [Fact]
    public void DisplayedStepPropertiesKeepTheUsersOrderAndDropUnknownKeys()
    {
        var service = new UserService(NullLogger.Instance);
        // Every default key names a presented step property.
        Assert.Equal(service.UserConfig.DisplayedStepPresentKeyList, service.DisplayedStepPresentAccessList.Select(p => p.Key));
        service.UserConfig.DisplayedStepPresentKeyList = ["ToolId", "NoSuchProperty", "LineNo"];

        // The access list follows the keys' order and skips NoSuchProperty rather than failing.
        Assert.Equal(["ToolId", "LineNo"], service.DisplayedStepPresentAccessList.Select(p => p.Key));
    }

    [Fact]
    public void PhysicsOptionsNeedTheLicenceAsWellAsTheOption()
    {
        var service = new UserService(NullLogger.Instance);
        service.UserConfig.ShowPhysicsOptions = true;

        // Only the option is set here, and EnablePhysics stays false.
        Assert.False(service.EnablePhysics);
    }
}
