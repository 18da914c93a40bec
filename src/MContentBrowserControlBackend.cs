using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ContentBrowser;

/// <summary>
/// The other half of the content browser's backend: start-up lists, the asset query, the package tree,
/// collections, selection, commands and the host's events.
/// </summary>
internal partial class MContentBrowserControl {

    /// <summary>
    /// How long each add phase of the asset query may run in one tick, in seconds.
    /// </summary>
    private const double AssetQueryTimeSlice = 0.01;

    public MContentBrowserControl() {
        BrowsableObjectTypeList = new TSharedPtr<TArray<FName>>();
        SharedThumbnailClasses = new TSharedPtr<TArray<UClass>>();
        ObjectFactoryClasses = new TSharedPtr<TArray<UClass>>();
        BrowsableObjectTypeToClassMap = new TTransactibleMap<FName, FName>();
        ClassToBrowsableObjectTypeMap = new TSharedPtr<TMap<FName, FName>>();
        MemCountLabelRenderer = new TSharedPtr<FLabelRenderer>();
        ReferencedObjects = new TSharedPtr<TArray<UObject>>();
        CachedQueryData = new gcroot<CachedQueryDataType>();
        CachedQueryAssetFullNameFNamesFromGAD = new TSharedPtr<FGADAssetFullNameFNames>();
        LastQueryAssetFullNameFNamesFromGAD = new TSharedPtr<FGADAssetFullNameFNames>();
        CachedQueryObjects = new TSharedPtr<TArray<UObject>>();
        CachedQueryLoadedAssetFullNames = new TSharedPtr<TArray<FName>>();
        LastQueryLoadedAssetFullNames = new TSharedPtr<TArray<FName>>();
        CallbackEventObjects = new TSharedPtr<TArray<UObject>>();
        CallbackEventObjects.Reset(new TArray<UObject>());
        CallbackEventPackages = new TSharedPtr<TArray<UPackage>>();
        CallbackEventPackages.Reset(new TArray<UPackage>());
        CallbackEventSyncObjects = new TSharedPtr<TArray<UObject>>();
        CallbackEventSyncObjects.Reset(new TArray<UObject>());

        // The first Tick builds the package tree and the collections list and runs the first query.
        bPackageListUpdateRequested = true;
        bCollectionListUpdateRequested = true;
        bAssetViewUpdateRequested = true;
    }

    /// <summary>
    /// Fills the browsable type list and the maps between classes, types and border colours from the engine.
    /// </summary>
    protected unsafe void InitBrowsableObjectTypeList() {
        TArray<FName> typeList = new TArray<FName>();
        TMap<FName, FName> classToType = new TMap<FName, FName>();
        ClassNameToBrowsableTypeNameMap = new Dictionary<string, List<string>>();
        ClassNameToBorderColorMap = new Dictionary<string, Color>();
        AssetTypeNames = new NameSet();
        HashSet<string> listedTypes = new HashSet<string>();
        foreach (Module1.ClassRecord browsableClass in Module1.Classes.Where(c => c.BrowsableType != null)) {
            FName typeName = Module1.FindName(browsableClass.BrowsableType);
            FName className = Module1.FindName(browsableClass.Name);
            if (listedTypes.Add(browsableClass.BrowsableType)) {
                typeList.Add(typeName);
            }
            classToType.Set(className, typeName);
            BrowsableObjectTypeToClassMap.Set(typeName, className);
            if (!ClassNameToBrowsableTypeNameMap.TryGetValue(browsableClass.Name, out List<string> types)) {
                ClassNameToBrowsableTypeNameMap.Add(browsableClass.Name, types = new List<string>());
            }
            types.Add(browsableClass.BrowsableType);
            uint color = browsableClass.BorderColor;
            ClassNameToBorderColorMap[browsableClass.Name] = Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color);
            AssetTypeNames.Add(browsableClass.Name);
        }
        BrowsableObjectTypeList.Reset(typeList);
        ClassToBrowsableObjectTypeMap.Reset(classToType);
    }

    /// <summary>
    /// Fills ObjectFactoryClasses with the engine's factories, which the New menu offers.
    /// </summary>
    protected unsafe void InitFactoryClassList() {
        TArray<UClass> factories = new TArray<UClass>();
        Module1.GetFactoryClasses(factories);
        ObjectFactoryClasses.Reset(factories);
    }

    /// <summary>
    /// Binds the handlers of the asset view's selection, the collection commands and the package commands.
    /// </summary>
    protected void InitCommandBindings() {
        ContentBrowserCtrl.AssetView.AssetSelectionChanged += OnAssetSelectionChanged;
        CommandBindingCollection bindings = ContentBrowserCtrl.MySourcesPanel.CommandBindings;
        foreach (RoutedCommand command in new[] { CollectionCommands.Rename, CollectionCommands.CreateSharedCopy, CollectionCommands.CreatePrivateCopy, CollectionCommands.Destroy }) {
            bindings.Add(new CommandBinding(command, OnCollectionCommand, CanExecuteCollectionCommand));
        }
        foreach (RoutedCommand command in new[] { PackageCommands.FullyLoadPackage, PackageCommands.UnloadPackage, PackageCommands.CheckErrors, ApplicationCommands.Save }) {
            bindings.Add(new CommandBinding(command, OnPackageCommand, OnCanExecutePackageCommand));
        }
    }

    // ---- The host's entries for engine events, carried into the next Tick

    /// <summary>
    /// A package was added or removed (null), or one package changed state.
    /// </summary>
    public unsafe void RequestPackageListUpdate(UPackage* InPackage) {
        if (InPackage == null) {
            bPackageListUpdateRequested = true;
        } else {
            CallbackEventPackages.Get().AddPtr(InPackage);
            bPackageListUpdateUIRequested = true;
        }
    }

    /// <summary>
    /// Assets were added or removed (null), or one object changed.
    /// </summary>
    public unsafe void RequestAssetUpdate(UObject* InObject, AssetStatusUpdateFlags InFlags) {
        if (InObject == null) {
            bAssetViewUpdateRequested = true;
        } else {
            CallbackEventObjects.Get().AddPtr(InObject);
            AssetUpdateFlags |= (uint)InFlags;
            bAssetViewUpdateUIRequested = true;
        }
    }

    /// <summary>
    /// The browser should show and select these objects.
    /// </summary>
    public unsafe void RequestSyncToObjects(TArray<UObject> InObjects) {
        for (int i = 0; i < InObjects.Num; ++i) {
            CallbackEventSyncObjects.Get().AddPtr(InObjects.Ptr(i));
        }
        bAssetViewSyncRequested = true;
    }

    // ---- Pane buttons

    protected unsafe void OnCloseButtonClicked(object Sender, System.Windows.RoutedEventArgs Args) {
        if (ParentBrowserWindow != null) {
            Module1.CloseBrowser(ParentBrowserWindow);
        } else {
            DisposeOfInteropWindow();
        }
    }

    protected unsafe void OnCloneButtonClicked(object Sender, System.Windows.RoutedEventArgs Args) {
        Module1.CloneBrowser(ParentBrowserWindow);
    }

    protected unsafe void OnFloatOrDockButtonClicked(object Sender, System.Windows.RoutedEventArgs Args) {
        Module1.FloatOrDockBrowser(ParentBrowserWindow);
    }

    // ---- Menus and commands

    /// <summary>
    /// Creates an object with the chosen factory in the first selected package, then shows it.
    /// </summary>
    protected unsafe void ExecuteMenuCommand(object Sender, ExecutedRoutedEventArgs EventArgs) {
        int factory = *(int*)Module1.GetClass(ObjectFactoryClasses.Get(), (int)EventArgs.Parameter - IDM_ASSET_NEW_FACTORY_OBJECT_1);
        using (TArray<UPackage> packages = new TArray<UPackage>()) {
            GetSelectedPackages(packages, 0, 1);
            if (packages.Num == 0) {
                ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_NoPackageSelected"));
                return;
            }
            using (TArray<UObject> created = new TArray<UObject>()) {
                created.AddPtr(Module1.CreateObjectWithFactory(factory, packages.Ptr(0)));
                RequestSyncToObjects(created);
            }
        }
    }

    /// <summary>
    /// The menu of the selected assets: the commands that the engine offers for their objects. The bindings
    /// of the menu that was opened before go first.
    /// </summary>
    public unsafe void PopulateAssetContextMenu(ContextMenu InMenu) {
        CommandBindingCollection bindings = ContentBrowserCtrl.AssetView.CommandBindings;
        for (int i = bindings.Count - 1; i >= 0; --i) {
            if (bindings[i].Command is RoutedCommand command && command.OwnerType == typeof(MContentBrowserControl)) {
                bindings.RemoveAt(i);
            }
        }
        using (TArray<UObject> objects = GetSelectedAssetObjects())
        using (TArray<FObjectSupportedCommandType> commands = new TArray<FObjectSupportedCommandType>()) {
            Module1.GetObjectCommands(objects, commands);
            List<object> items = null;
            BuildContextMenu(commands, DetermineDefaultCommand(INDEX_NONE, commands), typeof(MContentBrowserControl), ContentBrowserCtrl.AssetView.CommandBindings, ref items);
            foreach (object item in items) {
                InMenu.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Runs the engine's command on the objects of the selected assets.
    /// </summary>
    protected unsafe void ExecuteCustomObjectCommand(int InCommand) {
        using (TArray<UObject> objects = GetSelectedAssetObjects()) {
            Module1.ExecuteObjectCommand(objects, InCommand);
        }
    }

    /// <summary>
    /// The objects in memory of the selected assets.
    /// </summary>
    private unsafe TArray<UObject> GetSelectedAssetObjects() {
        TArray<UObject> objects = new TArray<UObject>();
        foreach (AssetItem asset in ContentBrowserCtrl.AssetView.AssetListView.SelectedItems) {
            UObject* found = Module1.FindObject(asset.FullyQualifiedPath);
            if (found != null) {
                objects.AddPtr(found);
            }
        }
        return objects;
    }

    /// <summary>
    /// The engine's selection becomes the objects of the selected assets.
    /// </summary>
    protected void SyncSelectedObjectsWithGlobalSelectionSet() {
        using (TArray<UObject> objects = GetSelectedAssetObjects()) {
            Module1.SelectObjects(objects);
        }
    }

    private void OnCollectionCommand(object Sender, ExecutedRoutedEventArgs EvtArgs) {
        List<string> shared = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames(EBrowserCollectionType.SharedCollection);
        List<string> user = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames(EBrowserCollectionType.UserCollection);
        EBrowserCollectionType type = shared.Count > 0 ? EBrowserCollectionType.SharedCollection : EBrowserCollectionType.UserCollection;
        string name = shared.Concat(user).First();
        if (EvtArgs.Command == CollectionCommands.Rename) {
            CopyCollection(name, type, (string)EvtArgs.Parameter, type, true);
        } else if (EvtArgs.Command == CollectionCommands.CreateSharedCopy) {
            CopyCollection(name, type, name, EBrowserCollectionType.SharedCollection, false);
        } else if (EvtArgs.Command == CollectionCommands.CreatePrivateCopy) {
            CopyCollection(name, type, name, EBrowserCollectionType.UserCollection, false);
        } else {
            shared.ForEach(n => DestroyCollection(n, EBrowserCollectionType.SharedCollection));
            user.ForEach(n => DestroyCollection(n, EBrowserCollectionType.UserCollection));
        }
    }

    /// <summary>
    /// Whether a package command can run on the selected root packages, gathered with their names in step.
    /// </summary>
    private unsafe void OnCanExecutePackageCommand(object Sender, CanExecuteRoutedEventArgs EvtArgs) {
        using (TArray<UPackage> packages = new TArray<UPackage>())
        using (TArray<FName> names = new TArray<FName>()) {
            GetSelectedRootPackages(packages, 0, 1);
            for (int i = 0; i < packages.Num; ++i) {
                names.Add(Module1.FindName(Module1.PackageOf(packages.Ptr(i)).PathName));
            }
            OnCanExecutePackageCommand(Sender, EvtArgs, packages, names);
        }
    }

    private unsafe void OnPackageCommand(object Sender, ExecutedRoutedEventArgs EvtArgs) {
        List<string> errors = new List<string>();
        using (TArray<UPackage> packages = new TArray<UPackage>()) {
            GetSelectedRootPackages(packages, 0, 1);
            for (int i = 0; i < packages.Num; ++i) {
                UPackage* package = packages.Ptr(i);
                if (EvtArgs.Command == PackageCommands.FullyLoadPackage) {
                    Module1.LoadPackage(package);
                } else if (EvtArgs.Command == PackageCommands.UnloadPackage) {
                    Module1.UnloadPackage(package);
                } else if (EvtArgs.Command == ApplicationCommands.Save) {
                    if (AllowPackageSave(package) != 0) {
                        Module1.SavePackage(package);
                    }
                } else {
                    errors.AddRange(Module1.CheckPackageForErrors(package));
                }
            }
        }
        if (errors.Count > 0) {
            ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_PackageErrors") + string.Join(", ", errors));
        }
        bPackageListUpdateUIRequested = true;
        bAssetViewUpdateRequested = true;
    }

    /// <summary>
    /// May this user rename or destroy shared collections?
    /// </summary>
    protected bool IsUserCollectionsAdmin() {
        return Module1.bUserIsCollectionsAdmin;
    }

    // ---- Package tree and collections

    /// <summary>
    /// Adds the selected packages (with bInRootOnly, their outermost packages) by name to the list.
    /// </summary>
    private unsafe void AddSelectedPackages(TArray<UPackage> OutPackageList, bool bInRootOnly, uint bInFullyLoadedOnly, uint bInSortByName) {
        NameSet pathNames = null;
        NameSet outermostNames = null;
        NameSet explicitNames = null;
        ContentBrowserCtrl.MySourcesPanel.MakeSelectedPathNameAndOutermostFullNameList(ref pathNames, ref outermostNames, ref explicitNames);
        IEnumerable<string> names = bInRootOnly ? outermostNames : pathNames;
        foreach (string name in bInSortByName != 0 ? names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase) : names) {
            UPackage* package = Module1.FindPackage(name);
            if (package != null && (bInFullyLoadedOnly == 0 || Module1.IsFullyLoaded(package) != 0)) {
                OutPackageList.AddPtr(package);
            }
        }
    }

    protected unsafe void GetSelectedPackages(TArray<UPackage> OutPackageList, uint bInFullyLoadedOnly, uint bInSortByName) {
        AddSelectedPackages(OutPackageList, false, bInFullyLoadedOnly, bInSortByName);
    }

    protected unsafe void GetSelectedRootPackages(TArray<UPackage> OutPackageList, uint bInFullyLoadedOnly, uint bInSortByName) {
        AddSelectedPackages(OutPackageList, true, bInFullyLoadedOnly, bInSortByName);
    }

    /// <summary>
    /// The tree node of the package, or null.
    /// </summary>
    protected unsafe ObjectContainerNode UPackageToPackage(UPackage* InPackage) {
        return InPackage == null ? null : ContentBrowserCtrl.MySources.FindNode(Module1.PackageOf(InPackage).PathName);
    }

    /// <summary>
    /// Gives the tree a node for each package that holds browsable types, and drops the nodes of the others.
    /// </summary>
    protected unsafe void UpdatePackagesTree() {
        SourcesPanelModel sources = ContentBrowserCtrl.MySources;
        NameSet found = new NameSet();
        using (TArray<UPackage> packages = new TArray<UPackage>()) {
            GetFilteredPackageList(ClassToBrowsableObjectTypeMap.Get(), null, null, packages);
            for (int i = 0; i < packages.Num; ++i) {
                Module1.PackageRecord package = Module1.PackageOf(packages.Ptr(i));
                found.Add(package.PathName);
                if (sources.FindNode(package.PathName) == null) {
                    ObjectContainerNode parent = package.Outer == null ? null : sources.FindNode(package.Outer.PathName);
                    (parent == null ? sources.RootNodes : parent.Children).Add(new ObjectContainerNode(package.Name, parent));
                    bPackageListUpdateUIRequested = true;
                }
            }
        }
        foreach (ObjectContainerNode gone in sources.AllNodes().Where(n => !found.Contains(n.PathName)).ToList()) {
            sources.RemovePackage(gone);
        }
    }

    protected unsafe void UpdatePackagesTreeUI(ObjectContainerNode InNode) {
        if (InNode != null) {
            UpdatePackagesTreeUI(InNode, Module1.FindPackage(InNode.PathName));
        }
    }

    /// <summary>
    /// Refreshes the node and its children from their packages.
    /// </summary>
    protected unsafe void UpdatePackagesTreeUI(ObjectContainerNode InNode, UPackage* InPackage) {
        if (InNode != null) {
            UpdatePackageSCCState(InNode, InPackage);
            foreach (ObjectContainerNode child in InNode.Children) {
                UpdatePackagesTreeUI(child);
            }
        }
    }

    /// <summary>
    /// Reads the shared and private collections from the database into the sources panel.
    /// </summary>
    protected unsafe void UpdateCollectionsList() {
        UpdateCollections(ContentBrowserCtrl.MySources.SharedCollections, Module1.GetCollectionNames(Module1.GGameAssetDatabase, EGADCollection.Type.Shared));
        UpdateCollections(ContentBrowserCtrl.MySources.PrivateCollections, Module1.GetCollectionNames(Module1.GGameAssetDatabase, EGADCollection.Type.User));
    }

    private static void UpdateCollections(ObservableCollection<Collection> InOutCollections, List<string> InNames) {
        foreach (Collection gone in InOutCollections.Where(c => !InNames.Contains(c.Name)).ToList()) {
            InOutCollections.Remove(gone);
        }
        foreach (string name in InNames.Where(n => !InOutCollections.Any(c => c.Name == n))) {
            InOutCollections.Add(new Collection(name));
        }
    }

    // ---- Selection and sync

    private AssetItem FindAssetItem(string InFullName) {
        return ContentBrowserCtrl.MyAssets.FirstOrDefault(a => a.FullName == InFullName);
    }

    /// <summary>
    /// Selects the objects' packages and queues their assets for selection.
    /// </summary>
    /// <returns>true when an asset is not in view yet, so a full query is needed</returns>
    protected unsafe bool SyncToObjects(TArray<UObject> InObjects) {
        List<ObjectContainerNode> nodes = new List<ObjectContainerNode>();
        List<string> fullNames = new List<string>();
        bool bNeedsFullQuery = false;
        for (int i = 0; i < InObjects.Num; ++i) {
            Module1.ObjectRecord synced = Module1.ObjectOf(InObjects.Ptr(i));
            ObjectContainerNode node = UPackageToPackage(synced.Package.Native);
            if (node != null && !nodes.Contains(node)) {
                nodes.Add(node);
            }
            fullNames.Add(synced.FullName);
            bNeedsFullQuery |= FindAssetItem(synced.FullName) == null;
        }
        ContentBrowserCtrl.MySourcesPanel.SetSelectedPackages(nodes);
        ContentBrowserCtrl.AssetView.SelectAssetsDeferred(fullNames);
        return bNeedsFullQuery;
    }

    /// <summary>
    /// Refreshes the asset item of the object, and its thumbnail.
    /// </summary>
    protected unsafe void OnObjectModification(UObject* InObject, AssetStatusUpdateFlags InFlags) {
        string fullName = Module1.ObjectOf(InObject).FullName;
        AssetItem item = FindAssetItem(fullName);
        if (item != null) {
            FObjectThumbnail* thumbnail = Module1.GetThumbnail(fullName);
            if (item.Thumbnail is WriteableBitmap bitmap && bitmap.PixelWidth == Module1.GetThumbnailWidth(thumbnail) && bitmap.PixelHeight == Module1.GetThumbnailHeight(thumbnail)) {
                CopyThumbnailToWriteableBitmap(thumbnail, bitmap);
            } else {
                item.Thumbnail = CreateWriteableBitmapForThumbnail(thumbnail);
            }
        }
    }

    protected unsafe void CopyThumbnailToWriteableBitmap(FObjectThumbnail* InThumbnail, WriteableBitmap InBitmap) {
        TArray<byte> pixels = Module1.GetThumbnailData(InThumbnail);
        int width = Module1.GetThumbnailWidth(InThumbnail);
        InBitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, Module1.GetThumbnailHeight(InThumbnail)), (IntPtr)Module1.GetByte(pixels, 0), Module1.NumBytes(pixels), width * 4);
    }

    // ---- The asset query

    private static bool IsPathSelected(string InPathName, NameSet InSelectedPathNames) {
        for (string path = InPathName; ; path = path.Substring(0, path.LastIndexOf('.'))) {
            if (InSelectedPathNames.Contains(path)) {
                return true;
            }
            if (path.IndexOf('.') < 0) {
                return false;
            }
        }
    }

    /// <summary>
    /// Finds the assets of the selected collections and of the selected packages and paths: the objects in
    /// memory, and the full names that only the database knows.
    /// </summary>
    /// <returns>true when done</returns>
    protected unsafe bool AssetQuery_GatherPackagesAndObjects() {
        CachedQueryDataType query = CachedQueryData.@get();
        CachedQueryObjects.Reset(new TArray<UObject>());
        CachedQueryLoadedAssetFullNames.Reset(new TArray<FName>());
        CachedQueryAssetFullNameFNamesFromGAD.Reset(new FGADAssetFullNameFNames());

        HashSet<string> inCollections = new HashSet<string>();
        foreach (string name in query.SelectedSharedCollectionNames) {
            Module1.QueryAssetsInCollection(Module1.GGameAssetDatabase, name, EGADCollection.Type.Shared, out List<string> assets);
            inCollections.UnionWith(assets);
        }
        foreach (string name in query.SelectedPrivateCollectionNames) {
            Module1.QueryAssetsInCollection(Module1.GGameAssetDatabase, name, EGADCollection.Type.User, out List<string> assets);
            inCollections.UnionWith(assets);
        }

        HashSet<string> loaded = new HashSet<string>();
        foreach (Module1.ObjectRecord inMemory in Module1.ObjectsInMemory()) {
            if (inCollections.Contains(inMemory.FullName) || IsPathSelected(inMemory.PathName, query.SelectedPathNames)) {
                CachedQueryObjects.Get().AddPtr(inMemory.Native);
                CachedQueryLoadedAssetFullNames.Get().Add(Module1.FindName(inMemory.FullName));
                loaded.Add(inMemory.FullName);
            }
        }
        foreach (string fullName in Module1.GetAssetFullNames(Module1.GGameAssetDatabase)) {
            if (!loaded.Contains(fullName) && (inCollections.Contains(fullName) || IsPathSelected(fullName.Substring(fullName.IndexOf(' ') + 1), query.SelectedPathNames))) {
                CachedQueryAssetFullNameFNamesFromGAD.Get().FullNames.Add(Module1.FindName(fullName));
            }
        }
        return true;
    }

    /// <summary>
    /// Adds the asset to the view with its thumbnail; a quick update keeps one that is there already.
    /// </summary>
    private unsafe void AddAssetItem(string InFullName, bool bInIsArchetype, QueryUpdateMode InMode) {
        if ((InMode & QueryUpdateMode.QuickUpdate) != 0 && FindAssetItem(InFullName) != null) {
            return;
        }
        int space = InFullName.IndexOf(' ');
        AssetItem item = new AssetItem(InFullName.Substring(0, space), InFullName.Substring(space + 1), bInIsArchetype);
        item.Thumbnail = CreateBitmapSourceForThumbnail(Module1.GetThumbnail(InFullName));
        ContentBrowserCtrl.MyAssets.Add(item);
    }

    /// <summary>
    /// Adds the gathered objects in memory from CachedQueryIteratorIndex on, until the time slice since
    /// InStartSeconds runs out.
    /// </summary>
    /// <returns>true when all are added</returns>
    protected unsafe bool AssetQuery_AddLoadedAssets(double InStartSeconds, QueryUpdateMode InMode) {
        TArray<UObject> objects = CachedQueryObjects.Get();
        for (; CachedQueryIteratorIndex < objects.Num; ++CachedQueryIteratorIndex) {
            if (Module1.appSeconds() - InStartSeconds > AssetQueryTimeSlice) {
                return false;
            }
            Module1.ObjectRecord loaded = Module1.ObjectOf(objects.Ptr(CachedQueryIteratorIndex));
            AddAssetItem(loaded.FullName, loaded.bIsArchetype, InMode);
        }
        return true;
    }

    /// <summary>
    /// Adds the gathered assets that only the database knows, in the same way.
    /// </summary>
    protected unsafe bool AssetQuery_AddNonLoadedAssets(double InStartSeconds, QueryUpdateMode InMode) {
        TArray<FName> fullNames = CachedQueryAssetFullNameFNamesFromGAD.Get().FullNames;
        for (; CachedQueryIteratorIndex < fullNames.Num; ++CachedQueryIteratorIndex) {
            if (Module1.appSeconds() - InStartSeconds > AssetQueryTimeSlice) {
                return false;
            }
            AddAssetItem(Module1.NameToString(*Module1.GetName(fullNames, CachedQueryIteratorIndex)), false, InMode);
        }
        return true;
    }

    /// <summary>
    /// A quick update drops the assets that the new query did not find; otherwise every asset goes.
    /// </summary>
    protected unsafe void AssetQuery_RemoveMissingAssets(QueryUpdateMode InMode) {
        ObservableCollection<AssetItem> assets = ContentBrowserCtrl.MyAssets;
        if ((InMode & QueryUpdateMode.QuickUpdate) == 0 || !IsCapableOfQuickUpdate()) {
            assets.Clear();
            return;
        }
        HashSet<string> found = new HashSet<string>(Module1.NamesToStrings(CachedQueryLoadedAssetFullNames.Get()));
        found.UnionWith(Module1.NamesToStrings(CachedQueryAssetFullNameFNamesFromGAD.Get().FullNames));
        for (int i = assets.Count - 1; i >= 0; --i) {
            if (!found.Contains(assets[i].FullName)) {
                assets.RemoveAt(i);
            }
        }
    }
}
