using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.Windows;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Interop;
using System.Collections.ObjectModel;

using UnrealEd;
using UnrealEngine;
using ContentBrowser;
using ContentBrowser.AssetView;

using OutputWindow;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.VisualC;

/// <summary>
/// A wrapper for the ContentBrowser which only uses unmanaged datatypes so that it can be used within the UnrealEd framework.
/// </summary>
internal partial class MContentBrowserControl : IContentBrowserBackendInterface, IDisposable {

    private const int INDEX_NONE = -1;
    private const int IDM_ASSET_NEW_FACTORY_OBJECT_1 = 15171;
    private const int IDM_PREVIEW_ASSET = 15432;
    private const int IDM_SYNC_TO_PROPERTIES = 8243;
    private const int IDM_UDK_AS_FIRST_COMMAND = 15451;
    private const int IDM_UDK_AS_LAST_COMMAND = 16451;
    private const int IDM_UDK_AS_GADS_SUBMIT_ASSET = 16771;
    private const int IDM_UDK_AS_GADS_RETRACT_ASSET = 16772;
    private const int IDM_ASSET_BULK_RENAME = 16565;

    /// <summary>
    /// Root control for the content browser.
    /// </summary>
    protected MainControl ContentBrowserCtrl;

    /// <summary>
    /// The UnrealEngine Container Parent Of The Content Browser
    /// </summary>
    protected unsafe WxContentBrowserHost* ParentBrowserWindow;

    /// <summary>
    /// Desktop interop window using regular Win32 HWNDs.  This contains the content of the
    /// content browser.
    /// </summary>
    protected HwndSource InteropWindow;

    /// <summary>
    /// Pointer to the Unreal FContentBrowser object
    /// </summary>
    protected unsafe FContentBrowser* NativeBrowserPtr;

    /// <summary>
    /// Cached browsable object type list from the native object
    /// </summary>
    protected readonly TSharedPtr<TArray<FName>> BrowsableObjectTypeList;

    /// <summary>
    /// List of shared thumbnail classes from the native object
    /// </summary>
    protected readonly TSharedPtr<TArray<UClass>> SharedThumbnailClasses;

    /// <summary>
    /// List of object factory classes defined by the native object
    /// </summary>
    protected readonly TSharedPtr<TArray<UClass>> ObjectFactoryClasses;

    /// <summary>
    /// Mapping from a browsable object to it's class
    /// </summary>
    protected readonly TTransactibleMap<FName, FName> BrowsableObjectTypeToClassMap;

    /// <summary>
    /// Mapping from a class to it's browsable type
    /// </summary>
    protected readonly TSharedPtr<TMap<FName, FName>> ClassToBrowsableObjectTypeMap;

    /// <summary>
    /// Cached Label Renderer Used To Prespecify Label Size For Memory Usage Labels
    /// </summary>
    protected readonly TSharedPtr<FLabelRenderer> MemCountLabelRenderer;

    /// <summary>
    /// Mapping from class names to browsable content types
    /// </summary>
    protected Dictionary<string, List<string>> ClassNameToBrowsableTypeNameMap;

    /// <summary>
    /// Mapping from class names to line colors
    /// </summary>
    protected Dictionary<string, Color> ClassNameToBorderColorMap;

    /// <summary>
    /// Cached set of package names in memory
    /// </summary>
    protected NameSet AssetTypeNames;

    /// <summary>
    /// List of object references made by the referenced object in the content browser details panel.
    /// </summary>
    protected readonly TSharedPtr<TArray<UObject>> ReferencedObjects;

    protected EContentBrowserQueryState QueryEngineState;

    protected bool bIsSCCStateDirty;
    protected bool bPackageListUpdateRequested;
    protected bool bPackageListUpdateUIRequested;
    protected bool bCollectionListUpdateRequested;
    protected bool bCollectionListUpdateUIRequested;
    protected bool bAssetViewUpdateRequested;
    protected bool bAssetViewUpdateUIRequested;
    protected bool bDoFullAssetViewUpdate;
    protected bool bAssetViewSyncRequested;
    protected uint AssetUpdateFlags;
    protected bool bHasInitializedTree;
    protected string LastExportPath;
    protected string LastImportPath;
    protected string LastOpenPath;
    protected string LastSavePath;
    protected int LastImportFilter;
    protected string LastPreviewedAssetFullName;

    public class CachedQueryDataType {

        public ReadOnlyCollection<string> SelectedSharedCollectionNames;

        public ReadOnlyCollection<string> SelectedPrivateCollectionNames;

        public NameSet SelectedPathNames;

        public NameSet SelectedOutermostPackageNames;

        public NameSet ExplicitlySelectedOutermostPackageNames;
    }

    protected readonly gcroot<CachedQueryDataType> CachedQueryData;
    protected readonly TSharedPtr<FGADAssetFullNameFNames> CachedQueryAssetFullNameFNamesFromGAD;
    protected readonly TSharedPtr<FGADAssetFullNameFNames> LastQueryAssetFullNameFNamesFromGAD;
    protected int CachedQueryIteratorIndex;
    protected readonly TSharedPtr<TArray<UObject>> CachedQueryObjects;
    protected readonly TSharedPtr<TArray<FName>> CachedQueryLoadedAssetFullNames;
    protected readonly TSharedPtr<TArray<FName>> LastQueryLoadedAssetFullNames;
    protected readonly TSharedPtr<TArray<UObject>> CallbackEventObjects;
    protected readonly TSharedPtr<TArray<UPackage>> CallbackEventPackages;
    protected readonly TSharedPtr<TArray<UObject>> CallbackEventSyncObjects;

    /// <summary>
    /// This array is static, so disabling a prompt affects every browser instance for the rest of
    /// the process. It is indexed directly by ConfirmationPromptType and holds four entries.
    /// </summary>
    protected static bool[] ShowConfirmationPrompt = new bool[] { true, true, true, true };
    protected bool bIsExecutingMenuCommand;

    private unsafe void ReleaseNativeBrowser() {
        // Only the pointer is cleared here. The native browser object itself is not freed by this
        // method.
        NativeBrowserPtr = null;
        if (InteropWindow != null) {
            InteropWindow.Dispose();
            InteropWindow = null;
        }
    }

    /// <summary>
    /// Destroys the desktop window
    /// </summary>
    protected void DisposeOfInteropWindow() {
        if (InteropWindow != null) {
            InteropWindow.Dispose();
            InteropWindow = null;
        }
    }

    /// <summary>
    /// Creates and initializes the platform-specific implementation of the content browser.
    /// </summary>
    /// <param name="InParentBrowser">The owner wrapper (normally non-NULL).</param>
    /// <param name="InParentWindowHandle">This should be NULL for the managed content browser.</param>
    /// <returns>TRUE on success.</returns>
    public unsafe uint InitContentBrowser(WxContentBrowserHost* InParentBrowser, HWND__* InParentWindowHandle) {
        ParentBrowserWindow = InParentBrowser;
        QueryEngineState = EContentBrowserQueryState.Idle;
        bIsSCCStateDirty = false;

        // Restore the last used file paths
        FString* exportPath = (FString*)((nint)Module1.GApp + 164);
        LastExportPath = new string(Module1.GetStringChars(exportPath), 0, Module1.GetStringLength(exportPath));
        FString* importPath = (FString*)((nint)Module1.GApp + 152);
        LastImportPath = new string(Module1.GetStringChars(importPath), 0, Module1.GetStringLength(importPath));
        FString* openPath = (FString*)((nint)Module1.GApp + 176);
        LastOpenPath = new string(Module1.GetStringChars(openPath), 0, Module1.GetStringLength(openPath));
        FString* savePath = (FString*)((nint)Module1.GApp + 188);
        LastSavePath = new string(Module1.GetStringChars(savePath), 0, Module1.GetStringLength(savePath));
        // The import filter always starts at 0 and is not restored like the paths.
        LastImportFilter = 0;

        // The type and factory lists are filled before MainControl.Initialize runs, because the
        // control reads from this backend while it initializes.
        InitBrowsableObjectTypeList();
        InitFactoryClassList();
        // The host is created as a visible child of the native parent window at (0, 0), so it
        // moves with that window and is clipped to it.
        HwndSourceParameters parameters = new HwndSourceParameters("ContentBrowserHost");
        parameters.PositionX = 0;
        parameters.PositionY = 0;
        parameters.ParentWindow = (IntPtr)InParentWindowHandle;
        const int WS_VISIBLE = 0x10000000;
        const int WS_CHILD = 0x40000000;
        parameters.WindowStyle = WS_VISIBLE | WS_CHILD;

        InteropWindow = new HwndSource(parameters);
        // Manual sizing leaves the window size to Resize, so it does not follow the size of the
        // WPF content.
        InteropWindow.SizeToContent = SizeToContent.Manual;

        ContentBrowserCtrl = new MainControl();
        ContentBrowserCtrl.Initialize(this);
        InteropWindow.RootVisual = ContentBrowserCtrl;
        InteropWindow.AddHook(MessageHookFunction);

        ContentBrowserCtrl.CloseButton.IsEnabled = true;
        ContentBrowserCtrl.CloseButton.Click += OnCloseButtonClicked;

        ContentBrowserCtrl.CloneButton.IsEnabled = true;
        ContentBrowserCtrl.CloneButton.Click += OnCloneButtonClicked;

        // this button should be disabled if the Content Browser is not embedded within a FARWindow (2D floating registered window)
        if (ParentBrowserWindow != null) {
            ContentBrowserCtrl.FloatOrDockButton.IsEnabled = true;
            ContentBrowserCtrl.FloatOrDockButton.Click += OnFloatOrDockButtonClicked;
        } else {
            ContentBrowserCtrl.FloatOrDockButton.IsEnabled = false;
            ContentBrowserCtrl.FloatOrDockButton.Visibility = Visibility.Collapsed;
        }
        InitCommandBindings();

        Module1.ShowWindow((HWND__*)InteropWindow.Handle.ToPointer(), 5);

        return 1;
    }

    /// <summary>
    /// Returns a pointer to the owner wrapper.
    /// </summary>
    /// <returns>A pointer to the owner wrapper.</returns>
    public unsafe WxContentBrowserHost* GetParentBrowserWindow() {
        return ParentBrowserWindow;
    }

    /// <summary>
    /// Sets focus to the primary UI widget.
    /// </summary>
    public void SetFocus() {
        if (InteropWindow != null) {
            ContentBrowserCtrl.Focus();
        }
    }

    /// <summary>
    /// Sets whether the window interface is enabled.
    /// </summary>
    public void EnableWindow(bool bInEnable) {
        if (ContentBrowserCtrl != null) {
            ContentBrowserCtrl.IsEnabled = bInEnable;
        }
    }

    /// <summary>
    /// Returns the map of browsable object types that have been registered with the content browser.
    /// </summary>
    public unsafe TMap<FName, FName> GetBrowsableObjectTypeMap() {
        return ClassToBrowsableObjectTypeMap.Get();
    }

    /// <summary>
    /// Cause the backend to regenerate and update the frontend of the current tags catalogue.
    /// </summary>
    public virtual unsafe void UpdateTagsCatalogue() {
        List<string> catalogue = new List<string>();
        // System tags stay out of the catalogue unless the ShowSystemTags option is on.
        ETagQueryOptions.Type tagQueryOptions = CBDefs.ShowSystemTags ? ETagQueryOptions.Type.AllTags : ETagQueryOptions.Type.SkipSystemTags;
        Module1.QueryAllTags(Module1.GGameAssetDatabase, out catalogue, tagQueryOptions);
        ContentBrowserCtrl.SetTagsCatalog(catalogue);
    }

    /// <summary>
    /// Cause the backend to query and update the frontend of all the assets currently in view.
    /// </summary>
    public virtual void UpdateAssetsInView() {
        bDoFullAssetViewUpdate = true;
        StartAssetQuery();
    }

    /// <summary>
    /// Retrieve the engine's Tag defintions (constants).
    /// </summary>
    public virtual TagUtils.EngineTagDefs GetTagDefs() {
        // The brackets match the ones that LocallyTagAssetAsGhost and
        // LocallyRemoveUnverifiedTagFromAsset put around system tag type names.
        return new TagUtils.EngineTagDefs(GADDefs.MaxTagLength, '[', ']');
    }

    /// <summary>
    /// Create the specified tag in the game asset engine database.
    /// </summary>
    public virtual unsafe bool CreateTag(string InTag) {
        if (!Module1.CreateTag(Module1.GGameAssetDatabase, InTag)) {
            ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedCreateTag"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Destroy the specified tag (possible results in the loss of some association(s) w/ assets).
    /// </summary>
    public virtual unsafe bool DestroyTag(string InTag) {
        if (!Module1.DestroyTag(Module1.GGameAssetDatabase, InTag)) {
            ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedDestroyTag"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Copy one Tag to another Tag (or move it if the boolean bInMove is true).
    /// </summary>
    public virtual unsafe bool CopyTag(string InCurrentTagName, string InNewTagName, bool bInMove) {
        if (Module1.CopyTag(Module1.GGameAssetDatabase, InCurrentTagName, InNewTagName, bInMove)) {
            return true;
        }
        ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedCopyOrRenameTag"));
        return false;
    }

    /// <summary>
    /// Instruct the engine to create a new collection with the provided name.
    /// </summary>
    public virtual unsafe bool CreateCollection(string InCollectionName, EBrowserCollectionType InType) {
        EGADCollection.Type collectionType = (InType == EBrowserCollectionType.UserCollection) ? EGADCollection.Type.User : EGADCollection.Type.Shared;
        // Collections are stored in the database as system tags named from the collection type and
        // name. A shared collection and a user collection with the same name are therefore
        // separate tags.
        if (Module1.CreateTag(Module1.GGameAssetDatabase, Module1.MakeSystemTag((EGADCollection.Type.Shared == collectionType) ? ESystemTagType.SharedCollection : ESystemTagType.UserCollection, InCollectionName))) {
            // Both the data refresh and the UI refresh are queued. They run on the next Tick
            // rather than immediately.
            bCollectionListUpdateUIRequested = true;
            bCollectionListUpdateRequested = true;
            return true;
        }
        ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedCreateCollection"));
        return false;
    }

    /// <summary>
    /// Instruct the engine to destroy the named collection.
    /// </summary>
    public virtual unsafe bool DestroyCollection(string InCollectionName, EBrowserCollectionType InType) {
        bool bSucceeded = false;

        EGADCollection.Type collectionType = (InType == EBrowserCollectionType.UserCollection) ? EGADCollection.Type.User : EGADCollection.Type.Shared;
        if (Module1.DestroyTag(Module1.GGameAssetDatabase, Module1.MakeSystemTag((EGADCollection.Type.Shared == collectionType) ? ESystemTagType.SharedCollection : ESystemTagType.UserCollection, InCollectionName))) {
            bCollectionListUpdateUIRequested = true;
            bCollectionListUpdateRequested = true;
            bSucceeded = true;
        } else {
            ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedDestroyCollection"));
        }
        return bSucceeded;
    }

    /// <summary>
    /// Instruct the engine to copy one collection into (or replace) another.
    /// </summary>
    public virtual unsafe bool CopyCollection(string InCurrentCollectionName, EBrowserCollectionType InCurrentType, string InNewCollectionName, EBrowserCollectionType InNewType, bool bInMove) {
        EGADCollection.Type currentCollectionType = (InCurrentType == EBrowserCollectionType.UserCollection) ? EGADCollection.Type.User : EGADCollection.Type.Shared;
        EGADCollection.Type newCollectionType = (InNewType == EBrowserCollectionType.UserCollection) ? EGADCollection.Type.User : EGADCollection.Type.Shared;
        if (Module1.CopyCollection(Module1.GGameAssetDatabase, InCurrentCollectionName, currentCollectionType, InNewCollectionName, newCollectionType, bInMove)) {
            bCollectionListUpdateUIRequested = true;
            bCollectionListUpdateRequested = true;
            return true;
        }
        ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedCopyOrRenameCollection"));
        return false;
    }

    /// <summary>
    /// Writes each asset as "type,path" and joins the assets with '|'. For example, two items give
    /// "Texture2D,Pkg.A|Material,Pkg.B". UnmarshalAssetFullNames depends on exactly this order and
    /// these separators.
    /// </summary>
    public virtual string MarshalAssetItems(ICollection<AssetItem> InAssetItems) {
        StringBuilder s = new StringBuilder();
        foreach (AssetItem asset in InAssetItems) {
            if (s.Length > 0) {
                s.Append('|');
            }
            s.Append(asset.AssetType);
            s.Append(',');
            s.Append(asset.FullyQualifiedPath);
        }
        return s.ToString();
    }

    /// <summary>
    /// Reverses MarshalAssetItems by taking tokens in pairs, the asset type first and the path
    /// second. Splitting on both '|' and ',' flattens "Texture2D,Pkg.A|Material,Pkg.B" into four
    /// tokens, which gives two full names. The list capacity is half the token count for that
    /// reason.
    /// </summary>
    public virtual List<string> UnmarshalAssetFullNames(string MarshaledAssets) {
        string[] tokens = MarshaledAssets.Split(new char[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
        List<string> names = new List<string>(tokens.Length / 2);
        for (int i = 0; i < tokens.Length; ++i) {
            // The post-increment here and the loop's own ++i advance two tokens per pass, so each
            // pair is consumed once.
            string assetType = tokens[i++];
            string assetPath = tokens[i];
            names.Add(Utils.MakeFullName(assetType, assetPath));
        }
        return names;
    }

    /// <summary>
    /// Determines if the content browser is battling write access to the GAD database
    /// </summary>
    public virtual unsafe bool IsGameAssetDatabaseReadonly() {
        // The database counts as read-only when both of these fields are zero. AddTagToAssets and
        // RemoveTagFromAssets test the same two fields and proceed only when at least one of them
        // is non-zero.
        return *(int*)((nint)Module1.GGameAssetDatabase + 200) == 0 && *(int*)((nint)Module1.GGameAssetDatabase + 208) == 0;
    }

    public virtual bool IsAssetAnyOfBrowsableTypes(string AssetType, bool IsArchetype, ICollection<string> BrowsableTypeNames) {
        List<string> assetBrowsableTypes = null;
        ClassNameToBrowsableTypeNameMap.TryGetValue(AssetType, out assetBrowsableTypes);

        // If the asset is an archetype add the archetype type to the list
        if (IsArchetype) {
            // The list is copied before "Archetypes" is added, so the list stored in
            // ClassNameToBrowsableTypeNameMap is never changed. When the type has no mapping, an
            // archetype still matches through "Archetypes" alone.
            assetBrowsableTypes = (assetBrowsableTypes == null) ? new List<string>() : new List<string>(assetBrowsableTypes);
            assetBrowsableTypes.Add("Archetypes");
        }

        // Determine if any of the types match
        if (assetBrowsableTypes == null) {
            return false;
        }
        return TagUtils.AnyElementsInCommon(BrowsableTypeNames, assetBrowsableTypes);
    }

    public virtual bool IsAssetAnyOfBrowsableTypes(AssetItem ItemToCheck, ICollection<string> BrowsableTypeNames) {
        return IsAssetAnyOfBrowsableTypes(ItemToCheck.AssetType, ItemToCheck.IsArchetype, BrowsableTypeNames);
    }

    /// <summary>
    /// Add a Tag to a collection of provided assets.
    /// </summary>
    public virtual unsafe bool AddTagToAssets(ICollection<AssetItem> InAssets, string TagToAdd) {
        bool bSucceeded = false;
        FGameAssetDatabase* database = Module1.GGameAssetDatabase;
        // When the database is read-only, nothing is sent and the failure warning is shown.
        if (*(int*)((nint)database + 200) != 0 || *(int*)((nint)database + 208) != 0) {
            List<string> fullNames = new List<string>();
            List<string> tagList = null;
            foreach (var asset in InAssets) {
                string name = asset.FullName;
                Module1.QueryTagsForAsset(database, name, ETagQueryOptions.Type.AllTags, out tagList);
                // Only assets that lack the tag are passed on. If every asset already has it, an
                // empty list is still submitted, and a false result from that call also shows the
                // warning.
                if (!tagList.Contains(TagToAdd)) {
                    fullNames.Add(name);
                }
            }

            bSucceeded = Module1.AddTagToAssets(database, fullNames, TagToAdd);
            if (bSucceeded) {
                return bSucceeded;
            }
        }
        ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedTagAsset"));
        return bSucceeded;
    }

    /// <summary>
    /// Remove a Tag from a collection of provided assets.
    /// </summary>
    public virtual unsafe bool RemoveTagFromAssets(ICollection<AssetItem> InAssets, string TagToRemove) {
        bool bSucceeded = false;
        FGameAssetDatabase* database = Module1.GGameAssetDatabase;
        if (*(int*)((nint)database + 200) != 0 || *(int*)((nint)database + 208) != 0) {
            List<string> fullNames = new List<string>();
            List<string> tagList = null;
            foreach (var asset in InAssets) {
                string name = asset.FullName;
                Module1.QueryTagsForAsset(database, name, ETagQueryOptions.Type.AllTags, out tagList);
                // Only assets that currently carry the tag are passed on for removal.
                if (tagList.Contains(TagToRemove)) {
                    fullNames.Add(name);
                }
            }

            bSucceeded = Module1.RemoveTagFromAssets(database, fullNames, TagToRemove);
            if (bSucceeded) {
                return bSucceeded;
            }
        }
        ContentBrowserCtrl.PlayWarning(Utils.Localize("ContentBrowser_Warning_FailedUntagAsset"));
        return bSucceeded;
    }

    /// <summary>
    /// Initializes the asset view menu to the new asset menu
    /// </summary>
    public virtual unsafe void PopulateObjectFactoryContextMenu(ContextMenu ctxMenu) {
        string text = Utils.Localize("ContentBrowser_AssetView_NewObject");

        // MENU: New Object Factory classes:
        if (ObjectFactoryClasses.op_Implicit()) {
            // The Closed handler removes the command bindings created below, so each opening of
            // the menu starts from a fresh set of bindings.
            ctxMenu.Closed += OnObjectFactoryContextMenuClosed;

            TArray<UClass> t = ObjectFactoryClasses.Get();
            for (int i = 0; i < Module1.NumClasses(t); ++i) {
                FString* classNamePtr = (FString*)((nint)Module1.GetDefaultObject(*(int*)Module1.GetClass(t, i), 0u) + 68);
                string className = new string(Module1.GetStringChars(classNamePtr), 0, Module1.GetStringLength(classNamePtr));
                MenuItem menuItem = new MenuItem();
                RoutedUICommand cmd = new RoutedUICommand(className, className, typeof(ObjectFactoryCommands));
                CommandBinding cmdBinding = new CommandBinding(cmd, ExecuteMenuCommand, CanExecuteNewObjectCommand);
                ContentBrowserCtrl.AssetView.CommandBindings.Add(cmdBinding);

                menuItem.Header = (text + className);
                menuItem.Command = cmd;
                // The parameter encodes the class index as an offset from
                // IDM_ASSET_NEW_FACTORY_OBJECT_1. For example, index 2 gives 15173.
                // CanExecuteNewObjectCommand subtracts the same base to get the index back.
                menuItem.CommandParameter = (i + IDM_ASSET_NEW_FACTORY_OBJECT_1);
                menuItem.IsEnabled = true;
                ctxMenu.Items.Add(menuItem);
            }
        }
    }

    /// <param name="Sender">The source of the event.</param>
    /// <param name="CloseEventArgs">The event data.</param>
    public void OnObjectFactoryContextMenuClosed(object Sender, RoutedEventArgs CloseEventArgs) {
        // Walks backwards so that RemoveAt does not shift bindings that are still to be visited.
        // Only the factory bindings added when the menu was populated are removed; their commands
        // belong to ObjectFactoryCommands.
        for (int i = ContentBrowserCtrl.AssetView.CommandBindings.Count - 1; i >= 0; --i) {
            if (ContentBrowserCtrl.AssetView.CommandBindings[i].Command is RoutedCommand command && command.OwnerType == typeof(ObjectFactoryCommands)) {
                ContentBrowserCtrl.AssetView.CommandBindings.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Builds a context menu managed from the unmanaged type
    /// </summary>
    /// <returns>List of UI menu items</returns>
    public unsafe void BuildContextMenu(TArray<FObjectSupportedCommandType> InCommands, int InDefaultCommandId, Type InTypeID, CommandBindingCollection InOutCommandBindingList, ref List<object> OutMenuItems) {
        // Builds a menu tree from a flat command array. A child names its parent by array index,
        // so the parent must come earlier in the array and must be a real command. A parent index
        // that was never added to indexToMenuMap makes the dictionary lookup throw
        // KeyNotFoundException.
        OutMenuItems = new List<object>();
        Dictionary<int, MenuItem> indexToMenuMap = new Dictionary<int, MenuItem>();
        for (int idx = 0; idx < Module1.NumCommands(InCommands); ++idx) {
            FObjectSupportedCommandType* command = Module1.GetCommand(InCommands, idx);
            // An entry whose command id is INDEX_NONE is a separator. Separators always go at the
            // top level and are never put in indexToMenuMap, so no command can use one as its
            // parent.
            if (command->Command != INDEX_NONE) {
                // MenuItem
                MenuItem item = new MenuItem();
                item.Command = new RoutedUICommand(Module1.FStringToString(&command->Name), "CustomObjectCommand", InTypeID);
                CommandBinding commandBinding = new CommandBinding(item.Command, OnCustomObjectCommand, CanExecuteCustomObjectCommand);
                InOutCommandBindingList.Add(commandBinding);
                item.CommandParameter = command->Command;
                // A default id of INDEX_NONE never bolds anything, even if some command also
                // carries that id.
                if (InDefaultCommandId != INDEX_NONE && command->Command == InDefaultCommandId) {
                    // Doubles as the bolding of menu items
                    item.FontWeight = FontWeights.Bold;
                }
                item.IsEnabled = ((command->bIsEnabled & 1) != 0);

                // Adding the item to the list and dictionary
                indexToMenuMap.Add(idx, item);
                // Only top-level items go into OutMenuItems. Nested items exist only through their
                // parent's Items collection.
                int parentIndex = command->ParentCmd;
                if (parentIndex == INDEX_NONE) {
                    OutMenuItems.Add(item);
                } else {
                    MenuItem parentMenuItem = indexToMenuMap[parentIndex];
                    if (parentMenuItem != null) {
                        parentMenuItem.Items.Add(item);
                    }
                }
            } else {
                // Separator
                Separator item = new Separator();
                OutMenuItems.Add(item);
            }
        }
    }

    /// <summary>
    /// Called when the selection changes in the asset view
    /// </summary>
    /// <param name="Sender">The source of the event.</param>
    /// <param name="Args">The event data.</param>
    public virtual void OnAssetSelectionChanged(object Sender, AssetSelectionChangedEventArgs Args) {
        SyncSelectedObjectsWithGlobalSelectionSet();
    }

    /// <summary>
    /// Gathers and provides the list of entries that should appear in the asset filter by type view.
    /// </summary>
    public virtual unsafe List<string> GetObjectTypeFilterList() {
        List<string> typeNames = new List<string>();
        for (int i = 0; i < Module1.NumNames(BrowsableObjectTypeList.op_MemberSelection()); ++i) {
            FString* t = Module1.GetNameString(*(int*)Module1.GetName(BrowsableObjectTypeList.Get(), i));
            string type = new string(Module1.GetStringChars(t), 0, Module1.GetStringLength(t));
            typeNames.Add(type);
        }
        return typeNames;
    }

    /// <summary>
    /// Handles creation of thumbnail BitmapSource for an unmanaged thumbnail
    /// </summary>
    /// <returns>BitmapSource if unmanaged thumbnail is valid or null if the unmanaged thumbnail is not valid</returns>
    public unsafe BitmapSource CreateBitmapSourceForThumbnail(FObjectThumbnail* InThumbnail) {
        var bmpData = Module1.GetThumbnailData(InThumbnail);
        int width = Module1.GetThumbnailWidth(InThumbnail);
        int height = Module1.GetThumbnailHeight(InThumbnail);
        // The Bgr32 stride is four bytes per pixel. For example, a width of 64 gives 256 bytes per
        // line.
        uint dataPerLine = (uint)Module1.GetThumbnailWidth(InThumbnail) << 2;
        PixelFormat format = PixelFormats.Bgr32;
        uint totalDataSize = (uint)(Module1.NumBytes(bmpData));
        BitmapSource bitmapSource = null;
        // A thumbnail with no pixel data gives null instead of an empty bitmap.
        if (Module1.NumBytes(bmpData) > 0) {
            IntPtr start = new IntPtr(Module1.GetByte(bmpData, 0));
            bitmapSource = BitmapSource.Create(width, height, 96, 96, format, null, start, (int)totalDataSize, (int)dataPerLine);
        }
        return bitmapSource;
    }

    /// <summary>
    /// Handles creation of editable WriteableBitmap for an unmanaged thumbnail
    /// </summary>
    /// <param name="InThumbnail"> Unmanaged thumbnail containing information about bitmap</param>
    /// <returns>WriteableBitmap containing valid BitmapSource</returns>
    public unsafe WriteableBitmap CreateWriteableBitmapForThumbnail(FObjectThumbnail* InThumbnail) {
        // Creating a WriteableBitmap
        WriteableBitmap writeableBitmap;
        PixelFormat format = PixelFormats.Bgr32;
        writeableBitmap = new WriteableBitmap(Module1.GetThumbnailWidth(InThumbnail), Module1.GetThumbnailHeight(InThumbnail), 96, 96, format, null);

        CopyThumbnailToWriteableBitmap(InThumbnail, writeableBitmap);
        return writeableBitmap;
    }

    /// <summary>
    /// Adds a ghost tag to designated asset
    /// </summary>
    public virtual unsafe void LocallyTagAssetAsGhost(AssetItem Asset) {
        DateTime localTime = DateTime.Now;
        long ticks = localTime.Ticks;
        string ticksField = ticks.ToString();

        // The tick count becomes the tag value, so each ghost tag written for an asset is
        // distinct. For example, the result has the form "[<ghost type name>]638000000000000000".
        string t = '[' + GADDefs.SystemTagTypeNames[(int)ESystemTagType.Ghost] + ']' + ticksField;
        Module1.LocallyAddTagToAsset(Module1.GGameAssetDatabase, Asset.FullName, t, true);
    }

    /// <summary>
    /// Removes unverified tag from designated asset
    /// </summary>
    public virtual unsafe void LocallyRemoveUnverifiedTagFromAsset(AssetItem Asset) {
        string t;
        string tagValue = "";
        t = '[' + GADDefs.SystemTagTypeNames[(int)ESystemTagType.Unverified] + ']' + tagValue;
        Module1.LocallyRemoveTagFromAsset(Module1.GGameAssetDatabase, Asset.FullName, t);
    }

    public virtual NameSet GetAssetTypeNames() {
        return AssetTypeNames;
    }

    public unsafe uint ContainsCookedPackageInSet(TArray<UPackage> Packages) {
        // Null entries are skipped. The method returns 1 as soon as one package has this flag bit
        // set, otherwise 0.
        for (int i = 0; i < Module1.NumPackages(Packages); ++i) {
            UPackage* t = *Module1.GetPackage(Packages, i);
            if (t != null && (*(int*)((nint)t + 224) & 8) != 0) {
                return 1;
            }
        }
        return 0;
    }

    public virtual Color GetAssetVisualBorderColorForObjectTypeName(string InObjectTypeName) {
        Color borderColor = new Color();
        // Types without a registered color get a black border.
        if (ClassNameToBorderColorMap.TryGetValue(InObjectTypeName, out borderColor)) {
            return borderColor;
        }
        return Colors.Black;
    }

    /// <summary>
    /// Determines whether the specific package should be saved.
    /// </summary>
    /// <param name="PackageToSave">The package in question</param>
    /// <returns>1 if package saving is allowed; otherwise 0.</returns>
    public unsafe uint AllowPackageSave(UPackage* PackageToSave) {
        return 1;
    }

    /// <summary>
    /// Retrieves the current list of selected root packages.
    /// </summary>
    /// <param name="OutPackageList">[out] The list of selected root packages.</param>
    public unsafe void GetSelectedRootPackages(TArray<UPackage> OutPackageList) {
        GetSelectedRootPackages(OutPackageList, 0, 1);
    }

    /// <summary>
    /// Retrieves the current list of selected packages.
    /// </summary>
    /// <param name="OutPackageList">[out] The list of selected packages.</param>
    public unsafe void GetSelectedPackages(TArray<UPackage> OutPackageList) {
        GetSelectedPackages(OutPackageList, 0, 1);
    }

    /// <summary>
    /// Performs a SCC check out operation on the given packages.
    /// </summary>
    /// <param name="Packages">The packages to check out.</param>
    protected unsafe void CheckOutRootPackages(TArray<UPackage> Packages) {
        Module1.CheckOutPackages(Packages);
    }

    /// <summary>
    /// Consolidated logic for validating packages in package commands - for executing a command on root packages only
    /// </summary>
    protected unsafe void OnCanExecutePackageCommand(object Sender, CanExecuteRoutedEventArgs EvtArgs, TArray<UPackage> Packages, TArray<FName> PackageNames) {
        bool t = true;
        // FullyLoad is enabled by the first entry that is either an unloaded name that can be
        // loaded or a loaded package for which this check returns zero. PackageNames is indexed in
        // step with Packages, so the two arrays must have the same length and order.
        if (EvtArgs.Command == PackageCommands.FullyLoadPackage) {
            t = false;
            for (int i = 0; i < Module1.NumPackages(Packages); ++i) {
                UPackage* packagePtr = *Module1.GetPackage(Packages, i);
                if (packagePtr == null) {
                    FString* pathName = Module1.GetNameString(PackageNames, i);
                    string name = new string(Module1.GetStringChars(pathName), 0, Module1.GetStringLength(pathName));
                    if (IsAssetValidForLoading(name)) {
                        t = true;
                        break;
                    }
                } else if (Module1.IsFullyLoaded(packagePtr) == 0) {
                    t = true;
                    break;
                }
            }
        } else if (EvtArgs.Command == PackageCommands.UnloadPackage || EvtArgs.Command == ApplicationCommands.Save || EvtArgs.Command == PackageCommands.CheckErrors) {
            t = false;
            for (int i = 0; i < Module1.NumPackages(Packages); ++i) {
                if (*Module1.GetPackage(Packages, i) != null) {
                    t = true;
                    break;
                }
            }
        }
        EvtArgs.CanExecute = t;
    }

    /// <summary>
    /// Consolidated logic for validating packages in SCC commands - for executing a command on root packages only
    /// </summary>
    protected unsafe void OnCanExecuteSCCCommand(object Sender, CanExecuteRoutedEventArgs EvtArgs, TArray<UPackage> Packages, TArray<FName> PackageNames) {
        EvtArgs.CanExecute = false;
    }

    protected unsafe void ExecuteSCCCommand(object Sender, ExecutedRoutedEventArgs EvtArgs, TArray<UPackage> Packages, TArray<FName> PackageNames) {
    }

    /// <summary>
    /// Represents the method that will handle the CanExecute event a handler attached to a CommandBinding.
    /// </summary>
    /// <param name="EventArgs">The data for a user action that requests a command to be executed.</param>
    protected unsafe void CanExecuteNewObjectCommand(object Sender, CanExecuteRoutedEventArgs EventArgs) {
        bool b = false;
        // Only need to make sure that we have a valid object to create.  The impl of the command
        // contains the code to determine what context to create the object in.
        if (((RoutedCommand)EventArgs.Command).OwnerType == typeof(ObjectFactoryCommands)) {
            if (EventArgs.Parameter == null) {
                b = true;
            } else {
                // Recovers the factory index, for example 15173 - 15171 = 2. The command is
                // enabled only when that index lies in [0, count) and the stored class entry is
                // non-zero. A null parameter enables it unconditionally.
                int index = (int)EventArgs.Parameter - IDM_ASSET_NEW_FACTORY_OBJECT_1;
                if (ObjectFactoryClasses.IsValid() && index >= 0 && index < Module1.NumClasses(ObjectFactoryClasses.op_MemberSelection()) && *(int*)Module1.GetClass(ObjectFactoryClasses.Get(), index) != 0) {
                    b = true;
                }
            }
        }

        EventArgs.CanExecute = b;
    }


    protected void CanExecuteCollectionCommand(object Sender, CanExecuteRoutedEventArgs EventArgs) {
        bool t = false;

        RoutedCommand cmd = (RoutedCommand)EventArgs.Command;
        if (cmd.OwnerType == typeof(CollectionCommands)) {
            ReadOnlyCollection<string> sharedSel = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames(EBrowserCollectionType.SharedCollection).AsReadOnly();
            ReadOnlyCollection<string> userSel = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames(EBrowserCollectionType.UserCollection).AsReadOnly();
            // The selection counts as private only when no shared collection is selected. A mixed
            // selection therefore needs admin rights to rename or destroy.
            bool isSelectionPrivate = (sharedSel.Count <= 0) && (userSel.Count > 0);

            int collectionsSelected = sharedSel.Count + userSel.Count;
            if (collectionsSelected > 0) {
                if (CollectionCommands.Rename == cmd) {
                    // Rename requires exactly one collection, plus either a private selection or
                    // admin rights.
                    t = collectionsSelected == 1 && (isSelectionPrivate || IsUserCollectionsAdmin());
                }

                if (CollectionCommands.CreateSharedCopy == cmd) {
                    t = collectionsSelected == 1;
                }

                if (CollectionCommands.CreatePrivateCopy == cmd) {
                    t = collectionsSelected == 1;
                }

                if (CollectionCommands.Destroy == cmd) {
                    t = isSelectionPrivate || IsUserCollectionsAdmin();
                }
            }
        }

        EventArgs.CanExecute = t;
    }
    
    /// <summary>
    /// Returns whether or not a warning prompt for the specific type should be seen by the user
    /// </summary>
    /// <param name="InType">The enum value of the prompt type in question</param>
    /// <returns>true if the prompt should be shown, false if it should be disabled</returns>
    public virtual bool ShouldShowConfirmationPrompt(ConfirmationPromptType InType) {
        return ShowConfirmationPrompt[(int)InType];
    }

    /// <summary>
    /// Sets whether or not a warning prompt of a specific type should be seen by the user
    /// </summary>
    /// <param name="InType">The enum value of the prompt type to disable</param>
    public virtual void DisableConfirmationPrompt(ConfirmationPromptType InType) {
        ShowConfirmationPrompt[(int)InType] = false;
    }

    /// <summary>
    /// Syncs to the specified set of packages.
    /// </summary>
    /// <param name="InPackages">The set of packages to sync to.</param>
    public unsafe void SyncToPackages(TArray<UPackage> InPackages) {
        List<ObjectContainerNode> packageNodes = new List<ObjectContainerNode>();
        for (int i = 0; i < Module1.NumPackages(InPackages); ++i) {
            UPackage* t = *Module1.GetPackage(InPackages, i);
            ObjectContainerNode newPackageNode = UPackageToPackage(t);
            // Packages with no matching tree node are left out of the selection instead of failing
            // the whole sync.
            if (newPackageNode != null) {
                packageNodes.Add(newPackageNode);
            }
        }

        ContentBrowserCtrl.MySourcesPanel.SetSelectedPackages(packageNodes);
    }

    /// <summary>
    /// Shows the search box in the content browser
    /// </summary>
    public unsafe void GoToSearch() {
        // open if closed
        WxContentBrowserHost* t = ParentBrowserWindow;
        // The browser is brought up through the editor only when it has a native host. The search
        // box is focused in either case.
        if (t != null) {
            Module1.ShowBrowser(Module1.GetBrowserManager(Module1.GUnrealEd), Module1.GetPaneId((WxBrowser*)t), 1);
        }
        ContentBrowserCtrl.FilterPanel.GoToSearchBox();
    }

    /// <summary>
    /// Resizes the specified window.
    /// </summary>
    /// <param name="hWndParent">The parent window.</param>
    /// <param name="x">The x position of the window.</param>
    /// <param name="y">The y position of the window.</param>
    /// <param name="Width">The width of the window.</param>
    /// <param name="Height">The height of the window.</param>
    public unsafe void Resize(HWND__* hWndParent, int x, int y, int Width, int Height) {
        IntPtr t = InteropWindow.Handle;
        // Flags 6 are SWP_NOZORDER | SWP_NOMOVE, so only the size changes. The x and y arguments
        // are ignored and the window stays at (0, 0).
        Module1.SetWindowPos((HWND__*)t.ToPointer(), null, 0, 0, Width, Height, 6);
    }

    /// <summary>
    /// Performs per-tick updates.
    /// </summary>
    public void Tick() {
        // Don't tick when PIE is running to avoid crashes
        if (Module1.GIsPlayInEditorWorld == 0) {
            ConditionalUpdateCollections();
            ConditionalUpdatePackages();
            if (bIsSCCStateDirty) {
                bIsSCCStateDirty = false;
            }
            ConditionalUpdateAssetView();

            // Per-frame query updating
            UpdateAssetQuery();
            // The filter refresh is told whether a query is still running.
            ContentBrowserCtrl.AssetView.FilterRefreshTick(QueryEngineState != EContentBrowserQueryState.Idle);
            ContentBrowserCtrl.AssetView.AssetCanvas.UpdateAssetCanvas();

            // Only do this if we're done tabbing through
            if (!bAssetViewUpdateRequested && (QueryEngineState == EContentBrowserQueryState.Idle)) {
                ContentBrowserCtrl.AssetView.SelectDeferredAssetsIfNeeded();
            }
        }
    }

    public void OnPendingGarbageCollection() {
        // A collection during a running query can destroy objects that the query still refers to,
        // so a running query is restarted from scratch. An idle query is left alone.
        if (QueryEngineState != EContentBrowserQueryState.Idle) {
            AssetQuery_RestartQuery();
        }
    }

    /// <summary>
    /// Per-object modification notification from the editor.
    /// </summary>
    /// <param name="InObject">The Object that had an internal modification.</param>
    public unsafe void OnObjectModification(UObject* InObject) {
        OnObjectModification(InObject, AssetStatusUpdateFlags.AUF_FromTransaction);
    }

    /// <summary>
    /// Requests that source control state be refreshed on the next tick.
    /// </summary>
    public void RequestSCCStateUpdate() {
        bIsSCCStateDirty = true;
    }

    /// <summary>
    /// Removes a package from the hierarchy
    /// </summary>
    /// <param name="PackageToRemove">Package to remove</param>
    public unsafe void RemoveFromPackageList(UPackage* PackageToRemove) {
        ContentBrowserCtrl.MySources.RemovePackage(UPackageToPackage(PackageToRemove));
    }

    /// <summary>
    /// The UI and backend databased are out of sync, run an update
    /// </summary>
    /// <param name="bUpdateUIOnly">If true, only update the UI to match the database</param>
    public void RequestCollectionListUpdate(bool bUpdateUIOnly) {
        bCollectionListUpdateUIRequested = true;
        if (!bUpdateUIOnly) {
            bCollectionListUpdateRequested = true;
        }
    }

    /// <summary>
    /// Clears out the query and starts the query
    /// </summary>
    public void StartAssetQuery() {
        AssetQuery_ClearQuery();
        QueryEngineState = EContentBrowserQueryState.StartNewQuery;
        // ClearQuery always resets CachedQueryData to null, so a fresh holder is created on every
        // start.
        if (CachedQueryData.@get() == null) {
            CachedQueryData.reset(new MContentBrowserControl.CachedQueryDataType());
        }

        // Cache off dataset here so we aren't pulling it every frame
        CachedQueryData.op_MemberSelection().SelectedSharedCollectionNames = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames(EBrowserCollectionType.SharedCollection).AsReadOnly();
        CachedQueryData.op_MemberSelection().SelectedPrivateCollectionNames = ContentBrowserCtrl.MySourcesPanel.GetSelectedCollectionNames(EBrowserCollectionType.UserCollection).AsReadOnly();
        ContentBrowserCtrl.MySourcesPanel.MakeSelectedPathNameAndOutermostFullNameList(ref CachedQueryData.op_MemberSelection().SelectedPathNames, ref CachedQueryData.op_MemberSelection().SelectedOutermostPackageNames, ref CachedQueryData.op_MemberSelection().ExplicitlySelectedOutermostPackageNames);
    }

    /// <summary>
    /// Builds up the ContentBrowserCtrl.MyAssets list, asset by asset (also updating the asset count)
    /// </summary>
    public unsafe void UpdateAssetQuery() {
        // A full update runs only in Complete mode, which clears MyAssets and rebuilds it.
        // Otherwise QuickUpdate is added, which keeps the existing items and removes only the ones
        // missing from the new results.
        QueryUpdateMode queryMode = bDoFullAssetViewUpdate ? QueryUpdateMode.Complete : (QueryUpdateMode.Complete | QueryUpdateMode.QuickUpdate);
        // The time is sampled once per tick, and both add phases measure their time slice against
        // it. A tick that finishes the loaded phase therefore leaves less of its budget for the
        // non-loaded phase.
        double t = Module1.appSeconds();
        if (QueryEngineState == EContentBrowserQueryState.Idle) {
            return;
        }
        switch (QueryEngineState) {
            // StartNewQuery lasts for a single tick. It switches to gathering and tells the UI
            // whether population is a quick update.
            case EContentBrowserQueryState.StartNewQuery: {
                    QueryEngineState = EContentBrowserQueryState.GatherObjects;
                    bool b = (queryMode == (QueryUpdateMode.Complete | QueryUpdateMode.QuickUpdate));
                    ContentBrowserCtrl.OnAssetPopulationStarted(b);
                    break;
                }
        }

        // Gather the objects requested by the primitives
        if (QueryEngineState == EContentBrowserQueryState.GatherObjects) {
            // Gathering may take several ticks. The iterator index is reset only once gathering
            // reports completion, because both add phases share CachedQueryIteratorIndex.
            if (AssetQuery_GatherPackagesAndObjects()) {
                QueryEngineState = EContentBrowserQueryState.AddLoadedAssets;
                CachedQueryIteratorIndex = 0;

                // Do complete rebuilds of the tag list
                if ((queryMode & QueryUpdateMode.QuickUpdate) == 0) {
                    ContentBrowserCtrl.MyAssets.Clear();
                } else {
                    AssetQuery_RemoveMissingAssets(QueryUpdateMode.QuickUpdate);
                }
            }
        }

        // Add the loaded objects with a per-tick time limit
        int queryLength = Module1.NumAssetFullNames(CachedQueryAssetFullNameFNamesFromGAD.op_MemberSelection()) + Module1.NumObjects(CachedQueryObjects.op_MemberSelection());
        if (QueryEngineState == EContentBrowserQueryState.AddLoadedAssets) {
            if (AssetQuery_AddLoadedAssets(t, queryMode)) {
                QueryEngineState = EContentBrowserQueryState.AddNonLoadedAssets;
                CachedQueryIteratorIndex = 0;
            } else {
                ContentBrowserCtrl.SetAssetUpdateProgress((CachedQueryIteratorIndex * 100.0) / queryLength);
            }
        }

        // Add the non loaded objects with a per-tick time limit
        if (QueryEngineState == EContentBrowserQueryState.AddNonLoadedAssets) {
            if (AssetQuery_AddNonLoadedAssets(t, queryMode)) {
                // The query is cleared before population is reported complete, so the state is
                // Idle by the time the completion callback runs.
                AssetQuery_ClearQuery();
                // Any forced full update is consumed here, so later queries go back to quick
                // updates.
                bDoFullAssetViewUpdate = false;
                ContentBrowserCtrl.RequestFilterRefresh(RefreshFlags.Default);
                ContentBrowserCtrl.OnAssetPopulationComplete((queryMode & QueryUpdateMode.QuickUpdate) == QueryUpdateMode.QuickUpdate);
            } else {
                // The non-loaded phase starts counting after the loaded objects. With 50 objects
                // and an index of 100, progress is (50 + 100) * 100 / 200 = 75%.
                ContentBrowserCtrl.SetAssetUpdateProgress(((Module1.NumObjects(CachedQueryObjects.op_MemberSelection()) + CachedQueryIteratorIndex) * 100.0) / queryLength);
            }
        }

        // Update the count all the time.
        ContentBrowserCtrl.UpdateAssetCount();
    }

    /// <summary>
    /// Currently asynchronous queries against the database are timesliced so the UI has time to
    /// function properly.  This method clears out all of the cached information and restores
    /// the query back to an idle state, not running.  If this is called when not in an
    /// intermediate query state (where the query is outstanding), this method will do nothing.
    /// </summary>
    public unsafe void AssetQuery_ClearQuery() {
        // Clear the cached query data
        CachedQueryData.reset(null);

        // Clear any cached query results here; a gathered query's results become the last query's
        if (CachedQueryAssetFullNameFNamesFromGAD.IsValid()) {
            LastQueryAssetFullNameFNamesFromGAD.Reset(CachedQueryAssetFullNameFNamesFromGAD.Release());
        }
        if (!LastQueryAssetFullNameFNamesFromGAD.IsValid()) {
            FGADAssetFullNameFNames* fullNameFNames = null;
            // The memory is allocated raw and constructed in place. If the constructor throws, the
            // raw block is freed and the exception is rethrown, so nothing leaks. If allocation
            // returns null, the shared pointer is reset to null.
            void* fullNameFNamesMemory = Module1.@new(72u);
            if (fullNameFNamesMemory != null) {
                try {
                    fullNameFNames = Module1.ConstructAssetFullNameFNames((FGADAssetFullNameFNames*)fullNameFNamesMemory);
                } catch {
                    Module1.delete(fullNameFNamesMemory);
                    throw;
                }
            }
            LastQueryAssetFullNameFNamesFromGAD.Reset(fullNameFNames);
        }
        CachedQueryObjects.Reset(null);
        if (CachedQueryLoadedAssetFullNames.IsValid()) {
            LastQueryLoadedAssetFullNames.Reset(CachedQueryLoadedAssetFullNames.Release());
        }
        if (!LastQueryLoadedAssetFullNames.IsValid()) {
            TArray<FName>* loadedAssetFullNames = null;
            void* loadedAssetFullNamesMemory = Module1.@new(60u);
            if (loadedAssetFullNamesMemory != null) {
                try {
                    loadedAssetFullNames = Module1.ConstructNameArray((TArray<FName>*)loadedAssetFullNamesMemory);
                } catch {
                    Module1.delete(loadedAssetFullNamesMemory);
                    throw;
                }
            }
            LastQueryLoadedAssetFullNames.Reset(loadedAssetFullNames);
        }

        // Clear the callback caches
        var tPtr = CallbackEventObjects;
        if (tPtr.op_Implicit()) {
            Module1.EmptyObjects(tPtr.op_MemberSelection(), 0);
        }
        CachedQueryIteratorIndex = 0;
        // After this call the state is always Idle, whatever state the query was in before.
        QueryEngineState = EContentBrowserQueryState.Idle;
    }

    /// <summary>
    /// Asynchronous queries against GAD are all timesliced so the UI thread has time to
    /// function normally.  Unfortunatley when we are running the query, GC may 
    /// synchronously step in and kill off objects.  This will invalidate TAssetPtr members
    /// of the query.  To guarantee safety of the TAssetPtr method, we restart the query from
    /// scratch.
    /// </summary>
    public void AssetQuery_RestartQuery() {
        // Has no effect while Idle. Otherwise, the selection data is copied before ClearQuery
        // resets CachedQueryData, and the copy is put back afterwards. The temporary handle is
        // disposed in finally whether or not the restart throws.
        if (QueryEngineState != EContentBrowserQueryState.Idle) {
            gcroot<MContentBrowserControl.CachedQueryDataType> tmpCachedQueryData = new gcroot<MContentBrowserControl.CachedQueryDataType>(CachedQueryData);
            try {
                AssetQuery_ClearQuery();
                CachedQueryData.reset(tmpCachedQueryData.release());
                QueryEngineState = EContentBrowserQueryState.StartNewQuery;
                StartAssetQuery();
            } finally {
                ((IDisposable)tmpCachedQueryData).Dispose();
            }
        }
    }

    /// <summary>
    /// Updates SCC states if necessary
    /// </summary>
    protected unsafe void ConditionalUpdateSCC(TArray<UPackage> PackageList) {
        if (bIsSCCStateDirty) {
            bIsSCCStateDirty = false;
        }
    }

    /// <summary>
    /// Checks for updated packages and updates the relevant data strucures if any are found
    /// </summary>
    protected unsafe void ConditionalUpdatePackages() {
        if (bPackageListUpdateRequested) {
            bPackageListUpdateRequested = false;

            // A full tree rebuild discards the per-package callback list, so the UI pass that
            // follows refreshes every node instead of only the packages that were reported.
            if (CallbackEventPackages.op_Implicit() && Module1.NumPackages(CallbackEventPackages.op_MemberSelection()) > 0) {
                Module1.EmptyPackages(CallbackEventPackages.op_MemberSelection(), 0);
                bPackageListUpdateUIRequested = true;
            }
            UpdatePackagesTree();
        }

        // UI update is part of the regular requested data update
        if (bPackageListUpdateUIRequested) {
            bPackageListUpdateUIRequested = false;
            // When individual packages were reported, only their nodes are refreshed. Otherwise
            // the whole tree is walked.
            if (CallbackEventPackages.op_Implicit() && Module1.NumPackages(CallbackEventPackages.op_MemberSelection()) > 0) {
                TArray<UPackage> o = CallbackEventPackages.Get();
                for (int i = 0; i < Module1.NumPackages(o); ++i) {
                    UPackage* unrealPackage = *Module1.GetPackage(o, i);
                    ObjectContainerNode packageItem = UPackageToPackage(unrealPackage);
                    UpdatePackagesTreeUI(packageItem, unrealPackage);
                }
            } else {
                UpdatePackagesTreeUI();
            }
        }

        // The callback package list is always empty after this method, whichever branches ran.
        if (CallbackEventPackages.op_Implicit() && Module1.NumPackages(CallbackEventPackages.op_MemberSelection()) > 0) {
            Module1.EmptyPackages(CallbackEventPackages.op_MemberSelection(), 0);
        }
    }

    protected void ConditionalUpdateCollections() {
        if (bCollectionListUpdateRequested) {
            // A data refresh always triggers a UI refresh in the same call, because the UI flag is
            // checked right after it is set.
            bCollectionListUpdateRequested = false;
            UpdateCollectionsList();
            bCollectionListUpdateUIRequested = true;
        }

        // UI update is part of the regular requested data update
        if (bCollectionListUpdateUIRequested) {
            bCollectionListUpdateUIRequested = false;
            UpdateCollectionsListUI();
        }
    }

    protected unsafe void ConditionalUpdateAssetView() {
        // A sync request takes priority over the other requests. It turns into an update request
        // for the next tick and drops any pending UI-only update, because the new query will
        // refresh those items anyway.
        if (bAssetViewSyncRequested) {
            bAssetViewSyncRequested = false;
            bAssetViewUpdateRequested = true;
            bAssetViewUpdateUIRequested = false;

            var tPtr = CallbackEventSyncObjects;
            if (tPtr.op_Implicit() && Module1.NumObjects(tPtr.op_MemberSelection()) > 0) {
                // SyncToObjects returning true forces a full rather than quick query.
                bool t = SyncToObjects(CallbackEventSyncObjects.Get());

                // Don't override a forced query
                bDoFullAssetViewUpdate = bDoFullAssetViewUpdate || t;
                Module1.EmptyObjects(CallbackEventSyncObjects.op_MemberSelection(), 0);
            }
        } else if (bAssetViewUpdateRequested) {
            bAssetViewUpdateRequested = false;
            bAssetViewUpdateUIRequested = false;
            StartAssetQuery();
        }

        // UI update is part of the regular requested data update
        else if (bAssetViewUpdateUIRequested) {
            bAssetViewUpdateUIRequested = false;
            var tPtr = CallbackEventObjects;
            if (tPtr.op_Implicit()) {
                TArray<UObject> t = tPtr.Get();
                // Removes objects from the callback list until it is empty or a null entry is met.
                // Each object is refreshed with the flags collected since the last UI update.
                while (Module1.NumObjects(t) > 0) {
                    UObject* uObjectPtr = Module1.PopObject(t);
                    if (uObjectPtr == null) {
                        break;
                    }
                    OnObjectModification(uObjectPtr, (AssetStatusUpdateFlags)AssetUpdateFlags);
                }
            }
            // The collected flags are cleared only after the UI-only path has used them.
            AssetUpdateFlags = 0U;
        }
    }

    protected unsafe void GetFilteredPackageList(TMap<FName, FName> ObjectTypes, FPackageCategoryMap* OutFilteredPackageMap, FPackageCategoryMap* OutGroupPackages, TArray<UPackage> OutPackageList) {
        Module1.GetFilteredPackageList(ObjectTypes, OutFilteredPackageMap, OutGroupPackages, OutPackageList);
    }

    protected unsafe void UpdatePackagesTreeUI(UPackage* UnrealPackage) {
        UpdatePackagesTreeUI(UPackageToPackage(UnrealPackage), UnrealPackage);
    }

    public virtual void UpdatePackagesTreeUI() {
        List<ObjectContainerNode> childNodes = new List<ObjectContainerNode>();
        ContentBrowserCtrl.MySources.GetChildNodes(childNodes);
        foreach (ObjectContainerNode node in childNodes) {
            UpdatePackagesTreeUI(node);
        }
    }

    public void OnBecameSelectionAuthority() {
        SyncSelectedObjectsWithGlobalSelectionSet();
        ContentBrowserCtrl.AssetView.AssetCanvas.SetSelectionAppearsAuthoritative(true);
    }

    public void OnYieldSelectionAuthority() {
        ContentBrowserCtrl.AssetView.AssetCanvas.SetSelectionAppearsAuthoritative(false);
    }

    protected bool IsCapableOfQuickUpdate() {
        // A quick update is possible only when both the current and the previous database results
        // exist.
        return CachedQueryAssetFullNameFNamesFromGAD.IsValid() && LastQueryAssetFullNameFNamesFromGAD.IsValid();
    }

    protected void UpdatePackageSCCState(ObjectContainerNode PackageItem, ESourceControlState PackageSCCState) {
        if (PackageItem != null) {
            switch (PackageSCCState) {
                case ESourceControlState.SCC_NotAtHeadRevision: {
                        PackageItem.NodeIcon = ObjectContainerNode.TreeNodeIconType.SCC_NotAtHeadRevision;
                        break;
                    }
                case ESourceControlState.SCC_CheckedOut: {
                        PackageItem.NodeIcon = ObjectContainerNode.TreeNodeIconType.SCC_CheckedOut;
                        break;
                    }
                case ESourceControlState.SCC_OpenForAdd: {
                        PackageItem.NodeIcon = ObjectContainerNode.TreeNodeIconType.SCC_OpenForAdd;
                        break;
                    }
                case ESourceControlState.SCC_CheckedOutOther: {
                        PackageItem.NodeIcon = ObjectContainerNode.TreeNodeIconType.SCC_CheckedOutOther;
                        break;
                    }
                case ESourceControlState.SCC_Untracked: {
                        PackageItem.NodeIcon = ObjectContainerNode.TreeNodeIconType.SCC_Untracked;
                        break;
                    }
                case ESourceControlState.SCC_Deleted: {
                        PackageItem.NodeIcon = ObjectContainerNode.TreeNodeIconType.SCC_Deleted;
                        break;
                    }
                default: {
                        PackageItem.NodeIcon = ObjectContainerNode.TreeNodeIconType.SCC_Normal;
                        break;
                    }
            }
        }
    }

    protected unsafe void UpdatePackageSCCState(ObjectContainerNode PackageItem, UPackage* UnrealPackage) {
        if (PackageItem != null && UnrealPackage != null) {
            ESourceControlState t = Module1.GetSourceControlState(UnrealPackage);
            UpdatePackageSCCState(PackageItem, t);
        }
    }

    protected unsafe void UpdatePackageSCCState(TArray<UPackage> UnrealPackages) {
        for (int i = 0; i < Module1.NumPackages(UnrealPackages); ++i) {
            UPackage* unrealPackage = *Module1.GetPackage(UnrealPackages, i);
            ObjectContainerNode packageItem = UPackageToPackage(unrealPackage);
            if (packageItem != null && unrealPackage != null) {
                ESourceControlState sccState = Module1.GetSourceControlState(unrealPackage);
                UpdatePackageSCCState(packageItem, sccState);
            }
        }
    }

    protected unsafe void UpdateCollectionsListUI() {
        ContentBrowser.SourcesPanelModel currentSources = ContentBrowserCtrl.MySources;
        FGameAssetDatabase* database = Module1.GGameAssetDatabase;

        // Update asset counts for shared collections
        foreach (ContentBrowser.Collection shared in currentSources.SharedCollections) {
            List<string> tags = null;
            Module1.QueryAssetsInCollection(database, shared.Name, EGADCollection.Type.Shared, out tags);
            // Counts are re-read from the database for every collection on each UI refresh.
            shared.NumAssets = tags.Count;
        }

        // Update asset counts for user collections
        foreach (ContentBrowser.Collection user in currentSources.PrivateCollections) {
            List<string> tags = null;
            Module1.QueryAssetsInCollection(database, user.Name, EGADCollection.Type.User, out tags);
            user.NumAssets = tags.Count;
        }
    }

    /// <summary>
    /// Called when the window handle receives a message
    /// </summary>
    /// <param name="HWnd">The window handle</param>
    /// <param name="Msg">The message</param>
    /// <param name="WParam">windows params</param>
    /// <param name="LParam">Long params</param>
    /// <param name="OutHandled">true if the window handled the message</param>
    protected IntPtr MessageHookFunction(IntPtr HWnd, int Msg, IntPtr WParam, IntPtr LParam, ref bool OutHandled) {
        IntPtr pReturn = IntPtr.Zero;
        OutHandled = false;

        // WM_GETDLGCODE   Allows us to send keyboard elements to the target window
        const int WM_GETDLGCODE = 0x0087;
        // WM_GETOBJECT   Accessibility object requests are answered with nothing
        const int WM_GETOBJECT = 0x003D;
        // Answering DLGC_WANTALLKEYS keeps the hosting dialog logic from taking navigation keys
        // such as Tab and the arrow keys. Those keys then reach the WPF content.
        if (Msg == WM_GETDLGCODE) {
            OutHandled = true;
            const int DLGC_WANTALLKEYS = 0x0004;
            pReturn = new IntPtr(DLGC_WANTALLKEYS);
        } else if (Msg == WM_GETOBJECT) {
            OutHandled = true;
            pReturn = IntPtr.Zero;
        }

        return pReturn;
    }

    /// <summary>
    /// Determines the best default command for a context menu
    /// </summary>
    /// <param name="InProposedDefaultCommand">The proposed default command to use as a fallback</param>
    /// <param name="SupportedCommands">The commands the target supports</param>
    /// <returns>The selected default command</returns>
    protected unsafe int DetermineDefaultCommand(int InProposedDefaultCommand, TArray<FObjectSupportedCommandType> SupportedCommands) {
        // A proposed command is returned unchanged, even if it is not in the list. Only INDEX_NONE
        // triggers the search: preview if it is supported, otherwise sync to properties.
        int t = InProposedDefaultCommand;
        if (InProposedDefaultCommand == INDEX_NONE) {
            int i = 0;
            do {
                if (i >= Module1.NumCommands(SupportedCommands)) {
                    break;
                }
                if (*(int*)Module1.GetCommand(SupportedCommands, i) == IDM_PREVIEW_ASSET) {
                    t = IDM_PREVIEW_ASSET;
                }
                i++;
            } while (t == INDEX_NONE);

            // Use browse to or explore if necessary
            if (t == INDEX_NONE) {
                t = IDM_SYNC_TO_PROPERTIES;
            }
        }
        return t;
    }

    /// <summary>
    /// Callback for when custom commands are executed
    /// </summary>
    protected void OnCustomObjectCommand(object Sender, ExecutedRoutedEventArgs EventArgs) {
        int t = (int)EventArgs.Parameter;
        ExecuteCustomObjectCommand(t);
    }

    /// <summary>
    /// Callback for when custom commands can be executed
    /// </summary>
    protected void CanExecuteCustomObjectCommand(object Sender, CanExecuteRoutedEventArgs EventArgs) {
        int t = (int)EventArgs.Parameter;
        EventArgs.CanExecute = false;
        if (ContentBrowserCtrl.IsEnabled) {
            // The range is half-open, so IDM_UDK_AS_LAST_COMMAND itself is not included. The
            // listed commands are enabled even when nothing is selected.
            if (t >= IDM_UDK_AS_FIRST_COMMAND && t < IDM_UDK_AS_LAST_COMMAND
            || IDM_UDK_AS_GADS_SUBMIT_ASSET == t
            || IDM_UDK_AS_GADS_RETRACT_ASSET == t
            || IDM_ASSET_BULK_RENAME == t) {
                // Always enabled
                EventArgs.CanExecute = true;
            } else {
                // Must have a selected item to enable
                var selectedItemsEnum = ContentBrowserCtrl.AssetView.AssetListView.SelectedItems.GetEnumerator();
                // Any selected item enables the command. Each item is cast to AssetItem along the
                // way, so a selected object of another type throws InvalidCastException.
                while (selectedItemsEnum.MoveNext()) {
                    var asset = (AssetItem)selectedItemsEnum.Current;
                    EventArgs.CanExecute = true;
                }
            }
        }
    }

    /// <summary>
    /// Determines if an asset is valid for loading
    /// </summary>
    /// <param name="AssetPathName">Fully qualified path to an asset</param>
    /// <returns>true if the asset can be loaded</returns>
    public virtual bool IsAssetValidForLoading(string AssetPathName) {
        return Module1.IsAssetValidForLoading(AssetPathName);
    }

    /// <summary>
    /// Determines if an asset is valid for placing.
    /// </summary>
    /// <param name="AssetPathName">Fully qualified path to an asset</param>
    /// <returns>true if the asset can be placed</returns>
    public virtual bool IsAssetValidForPlacing(string AssetPathName) {
        return Module1.IsAssetValidForPlacing(AssetPathName);
    }

    /// <summary>
    /// Determines if an asset is valid for tagging.  Transient assets should not be tagged.
    /// </summary>
    /// <param name="AssetFullName">FName of package + object concatenated</param>
    /// <returns>true if the asset can be tagged</returns>
    public virtual bool IsAssetValidForTagging(String AssetFullName) {
        // Null and empty names are rejected, and any other string is accepted.
        return (AssetFullName != null) && (AssetFullName.Length > 0);
    }

    /**
     * Clean up this control
     * @param bDisposing - Whether this is called from the destructor or not
     */
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing) {
        // The native browser is released first. The nested finally blocks make sure every
        // remaining handle is disposed, even if an earlier Dispose throws.
        if (bDisposing) {
            try {
                ReleaseNativeBrowser();
            } finally {
                try {
                    ((IDisposable)CallbackEventSyncObjects).Dispose();
                } finally {
                    try {
                        ((IDisposable)CallbackEventPackages).Dispose();
                    } finally {
                        try {
                            ((IDisposable)CallbackEventObjects).Dispose();
                        } finally {
                            try {
                                ((IDisposable)LastQueryLoadedAssetFullNames).Dispose();
                            } finally {
                                try {
                                    ((IDisposable)CachedQueryLoadedAssetFullNames).Dispose();
                                } finally {
                                    try {
                                        ((IDisposable)CachedQueryObjects).Dispose();
                                    } finally {
                                        try {
                                            ((IDisposable)LastQueryAssetFullNameFNamesFromGAD).Dispose();
                                        } finally {
                                            try {
                                                ((IDisposable)CachedQueryAssetFullNameFNamesFromGAD).Dispose();
                                            } finally {
                                                try {
                                                    ((IDisposable)CachedQueryData).Dispose();
                                                } finally {
                                                    try {
                                                        ((IDisposable)ReferencedObjects).Dispose();
                                                    } finally {
                                                        try {
                                                            ((IDisposable)ClassToBrowsableObjectTypeMap).Dispose();
                                                        } finally {
                                                            try {
                                                                ((IDisposable)BrowsableObjectTypeToClassMap).Dispose();
                                                            } finally {
                                                                try {
                                                                    ((IDisposable)ObjectFactoryClasses).Dispose();
                                                                } finally {
                                                                    try {
                                                                        ((IDisposable)SharedThumbnailClasses).Dispose();
                                                                    } finally {
                                                                        ((IDisposable)BrowsableObjectTypeList).Dispose();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    public void Dispose() {
        Dispose(true);
        // Finalization is suppressed because Dispose(true) has already released everything.
        GC.SuppressFinalize(this);
    }
}
