/*
 * Tests drive the browser through a nested subclass that opens its protected members, then check
 * results against the classes, packages, objects and tags registered through Module1 and its
 * shared database. Registrations made in one test stay in that shared state for the others, and
 * the test that turns off database write flags sets them back before it ends. The subclass helpers
 * seed query data before a gather, read cached lists back as full-name strings, and drain the
 * pending-request flags so each assertion sees only what happened since the last read.
 */
using System.Collections.Generic;
using System.Linq;
using ContentBrowser;
using Xunit;

/// <summary>
/// The browser's jobs whose code names no WPF type, run against the engine stand-in's world.
/// </summary>
public unsafe class MContentBrowserControlTests {

    /// <summary>Reaches the protected parts of the browser.</summary>
    private sealed class Browser : MContentBrowserControl {
        public int DefaultCommand(int InProposed, TArray<FObjectSupportedCommandType> InCommands) => DetermineDefaultCommand(InProposed, InCommands);
        /// <summary>
        /// InitFactoryClassList fills ObjectFactoryClasses, so it has to run before the list is
        /// read.
        /// </summary>
        public TArray<UClass> FactoryClasses() {
            InitFactoryClassList();
            return ObjectFactoryClasses.Get();
        }

        public bool Gather(NameSet InPathNames, string InSharedCollection) {
            // Replaces the cached query with the given path names, one shared collection and no
            // private collections, then runs the gather and returns its result.
            CachedQueryData.reset(new CachedQueryDataType {
                SelectedSharedCollectionNames = new List<string> { InSharedCollection }.AsReadOnly(),
                SelectedPrivateCollectionNames = new List<string>().AsReadOnly(),
                SelectedPathNames = InPathNames
            });
            return AssetQuery_GatherPackagesAndObjects();
        }

        public List<string> GatheredObjects() {
            TArray<UObject> objects = CachedQueryObjects.Get();
            // Turns each pointer in the cached object array into its full name, keeping array
            // order, which the ordered assertions rely on.
            return Enumerable.Range(0, objects.Num).Select(i => Module1.ObjectOf(objects.Ptr(i)).FullName).ToList();
        }

        public List<string> GatheredDatabaseNames() => Module1.NamesToStrings(CachedQueryAssetFullNameFNamesFromGAD.Get().FullNames);

        /// <summary>
        /// Loaded-asset names come first, then database names, which is the order the assertion
        /// after AssetQuery_ClearQuery expects.
        /// </summary>
        public List<string> LastQueryNames() => Module1.NamesToStrings(LastQueryLoadedAssetFullNames.Get()).Concat(Module1.NamesToStrings(LastQueryAssetFullNameFNamesFromGAD.Get().FullNames)).ToList();

        public (bool, bool, bool, bool, uint) Requests() {
            (bool, bool, bool, bool, uint) requests = (bPackageListUpdateRequested, bPackageListUpdateUIRequested, bAssetViewUpdateUIRequested, bAssetViewSyncRequested, AssetUpdateFlags);
            // Only the four boolean flags are cleared. AssetUpdateFlags is returned but left as it
            // is, so a second read with no new events gives false flags and the same flags value.
            bPackageListUpdateRequested = bPackageListUpdateUIRequested = bAssetViewUpdateUIRequested = bAssetViewSyncRequested = false;
            return requests;
        }

        public (int, int, int) CallbackCounts() => (CallbackEventPackages.Get().Num, CallbackEventObjects.Get().Num, CallbackEventSyncObjects.Get().Num);
    }

    private static readonly Module1.ClassRecord Texture = Module1.AddClass("Texture2D", "Textures", 0xFF0000);

    [Fact]
    public void MarshaledAssetsUnmarshalToTheirFullNames() {
        List<AssetItem> assets = new List<AssetItem> { new AssetItem("Texture2D", "Pkg.A", false), new AssetItem("Material", "Pkg.Group.B", true) };
        Browser browser = new Browser();
        // Names with a group path and a true third argument must also survive the round trip, in
        // their original order.
        Assert.Equal(assets.Select(a => a.FullName), browser.UnmarshalAssetFullNames(browser.MarshalAssetItems(assets)));
    }

    [Fact]
    public void DefaultCommandIsPreviewWhenSupportedElseSyncUnlessOneIsProposed() {
        const int Preview = 15432, SyncToProperties = 8243;
        TArray<FObjectSupportedCommandType> commands = new TArray<FObjectSupportedCommandType>();
        commands.Add(new FObjectSupportedCommandType { Command = 100, ParentCmd = -1 });
        Browser browser = new Browser();
        // With only command 100 supported and no proposal (-1), the result falls back to
        // SyncToProperties.
        Assert.Equal(SyncToProperties, browser.DefaultCommand(-1, commands));
        commands.Add(new FObjectSupportedCommandType { Command = Preview, ParentCmd = -1 });
        commands.Add(new FObjectSupportedCommandType { Command = 101, ParentCmd = -1 });
        // Once Preview is supported it wins, even when other commands are also listed.
        Assert.Equal(Preview, browser.DefaultCommand(-1, commands));
        // A proposed command (77) is returned unchanged, whatever the list holds.
        Assert.Equal(77, browser.DefaultCommand(77, commands));
    }

    [Fact]
    public void DisabledConfirmationPromptStaysOffForEveryBrowser() {
        // The prompt is turned off on one instance and then checked on a fresh one, so the setting
        // is shared by every browser, not kept per instance. A different prompt type is not
        // affected.
        new Browser().DisableConfirmationPrompt(ConfirmationPromptType.RemoveAssetsFromCollection);
        Browser other = new Browser();
        Assert.False(other.ShouldShowConfirmationPrompt(ConfirmationPromptType.RemoveAssetsFromCollection));
        Assert.True(other.ShouldShowConfirmationPrompt(ConfirmationPromptType.DestroyTag));
    }

    [Fact]
    public void CookedPackageIsFoundPastNullEntries() {
        TArray<UPackage> packages = new TArray<UPackage>();
        // A null entry comes first, so the scan has to skip it without stopping.
        packages.AddPtr(null);
        packages.AddPtr(Module1.AddPackage("PlainPkg").Native);
        Browser browser = new Browser();
        Assert.Equal(0u, browser.ContainsCookedPackageInSet(packages));
        // The third AddPackage argument makes this package count, and the result goes from 0u to
        // 1u.
        packages.AddPtr(Module1.AddPackage("CookedPkg", null, 8).Native);
        Assert.Equal(1u, browser.ContainsCookedPackageInSet(packages));
    }

    [Fact]
    public void DatabaseIsReadonlyOnlyWhenBothWriteFlagsAreOff() {
        Browser browser = new Browser();
        Assert.False(browser.IsGameAssetDatabaseReadonly());
        // Turning off one write flag is not enough. Both have to be off before the database
        // reports read-only.
        Module1.GGameAssetDatabase->bCanWriteCheckpoint = 0;
        Assert.False(browser.IsGameAssetDatabaseReadonly());
        Module1.GGameAssetDatabase->bCanWriteJournal = 0;
        Assert.True(browser.IsGameAssetDatabaseReadonly());
        // Both flags are set back because the database is shared with the other tests.
        Module1.GGameAssetDatabase->bCanWriteCheckpoint = Module1.GGameAssetDatabase->bCanWriteJournal = 1;
    }

    [Fact]
    public void LocalGhostTagReplacesTheUnverifiedTag() {
        AssetItem asset = new AssetItem("Texture2D", "GhostPkg.Rock", false);
        // The asset starts with only the unverified tag. After ghost-tagging it and removing that
        // tag, exactly one tag must be left: "[Ghost]" followed by digits.
        Module1.LocallyAddTagToAsset(Module1.GGameAssetDatabase, asset.FullName, "[Unverified]", true);
        Browser browser = new Browser();
        browser.LocallyTagAssetAsGhost(asset);
        browser.LocallyRemoveUnverifiedTagFromAsset(asset);
        Module1.QueryTagsForAsset(Module1.GGameAssetDatabase, asset.FullName, ETagQueryOptions.Type.AllTags, out List<string> tags);
        Assert.Matches(@"^\[Ghost\]\d+$", Assert.Single(tags));
    }

    [Fact]
    public void FactoryClassesOfferWhatTheyMake() {
        Module1.AddClass("MaterialFactory", null, 0, "Material");
        TArray<UClass> factories = new Browser().FactoryClasses();
        // Reads the Description string from each factory class's default object. These must match,
        // in registry order, the class each registered factory makes.
        List<string> made = Enumerable.Range(0, factories.Num).Select(i => Module1.FStringToString(&Module1.GetDefaultObject(*(int*)Module1.GetClass(factories, i), 0)->Description)).ToList();
        Assert.Equal(Module1.Classes.Where(c => c.FactoryFor != null).Select(c => c.FactoryFor), made);
    }

    [Fact]
    public void GatherFindsSelectedPathsAndCollectionsInMemoryAndInTheDatabase() {
        Module1.PackageRecord package = Module1.AddPackage("QueryPkg");
        Module1.AddObject(package, Texture, "Top");
        Module1.AddObject(Module1.AddPackage("Group", package), Texture, "Nested");
        Module1.AddObject(Module1.AddPackage("QueryPkgOther"), Texture, "Unselected");
        // Both of these packages are added with a false last argument. Only the one tagged into
        // the collection should come back, and it should appear in the database name list rather
        // than among the gathered objects.
        Module1.AddObject(Module1.AddPackage("ColdPkg", null, 0, false), Texture, "Favorite");
        Module1.AddObject(Module1.AddPackage("ColdPkg2", null, 0, false), Texture, "Cold");
        string collection = Module1.MakeSystemTag(ESystemTagType.SharedCollection, "Favorites");
        Assert.True(Module1.CreateTag(Module1.GGameAssetDatabase, collection));
        Assert.True(Module1.AddTagToAssets(Module1.GGameAssetDatabase, new List<string> { "Texture2D ColdPkg.Favorite" }, collection));

        Browser browser = new Browser();
        // The lowercase path matches "QueryPkg" and its nested group but not "QueryPkgOther". So
        // the match ignores case and is not a plain prefix test.
        Assert.True(browser.Gather(new NameSet { "querypkg" }, "Favorites"));
        Assert.Equal(new[] { "Texture2D QueryPkg.Top", "Texture2D QueryPkg.Group.Nested" }, browser.GatheredObjects());
        Assert.Equal(new[] { "Texture2D ColdPkg.Favorite" }, browser.GatheredDatabaseNames());

        // A cleared query keeps its results as the last query's, for the next quick update.
        browser.AssetQuery_ClearQuery();
        Assert.Equal(new[] { "Texture2D QueryPkg.Top", "Texture2D QueryPkg.Group.Nested", "Texture2D ColdPkg.Favorite" }, browser.LastQueryNames());
    }

    [Fact]
    public void HostEventsAreCarriedIntoTheNextTick() {
        Module1.ObjectRecord changed = Module1.AddObject(Module1.AddPackage("EventPkg"), Texture, "Changed");
        Browser browser = new Browser();
        // Drains any flags set during construction.
        browser.Requests();
        browser.RequestPackageListUpdate(null);
        // A null package raises only the package-list update flag.
        Assert.Equal((true, false, false, false, 0u), browser.Requests());
        // With a package given, the UI-update flag is raised instead of the list-update flag.
        browser.RequestPackageListUpdate(changed.Package.Native);
        browser.RequestAssetUpdate(changed.Native, AssetStatusUpdateFlags.AUF_FromTransaction);
        TArray<UObject> synced = new TArray<UObject>();
        synced.AddPtr(changed.Native);
        browser.RequestSyncToObjects(synced);
        Assert.Equal((false, true, true, true, 1u), browser.Requests());
        // Each event kind adds exactly one entry to its callback list.
        Assert.Equal((1, 1, 1), browser.CallbackCounts());
    }
}
