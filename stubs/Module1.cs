// Stand-in for the native engine and editor that host the content browser. They can't be had here, so
// this keeps a small in-memory world (names, classes, packages, objects, the asset database's assets
// and tags, the global selection, the browser panes) that the host fills, and does the engine's work on
// it. Thumbnails are plain fills of the class's colour, as no renderer is rebuilt, and an object command
// is only recorded. ShowWindow and SetWindowPos are the real user32 calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using ContentBrowser;

internal static unsafe class Module1 {

    public sealed class ClassRecord {
        public string Name;
        /// <summary>The browsable type that the content browser lists the class under, or null.</summary>
        public string BrowsableType;
        /// <summary>0xRRGGBB</summary>
        public uint BorderColor;
        /// <summary>For a factory: the class that it makes; otherwise null.</summary>
        public string FactoryFor;
        public UObject* DefaultObject;
        public readonly List<FObjectSupportedCommandType> Commands = new List<FObjectSupportedCommandType>();
    }

    public sealed class PackageRecord {
        public string Name;
        public PackageRecord Outer;
        public UPackage* Native;
        public bool bFullyLoaded;
        public bool bDirty;
        public ESourceControlState SCCState;
        public string PathName => Outer == null ? Name : Outer.PathName + "." + Name;
        public PackageRecord Outermost => Outer == null ? this : Outer.Outermost;
    }

    public sealed class ObjectRecord {
        public string Name;
        public ClassRecord Class;
        public PackageRecord Package;
        public bool bIsArchetype;
        public UObject* Native;
        public string PathName => Package.PathName + "." + Name;
        public string FullName => Class.Name + " " + PathName;
    }

    private static readonly List<string> NameList = new List<string>();
    private static readonly Dictionary<string, int> NameIndices = new Dictionary<string, int>();
    private static readonly List<nint> NameStrings = new List<nint>();

    public static readonly List<ClassRecord> Classes = new List<ClassRecord>();
    public static readonly List<PackageRecord> Packages = new List<PackageRecord>();
    public static readonly List<ObjectRecord> Objects = new List<ObjectRecord>();
    /// <summary>The global selection set.</summary>
    public static readonly List<ObjectRecord> Selection = new List<ObjectRecord>();
    /// <summary>Each object command run: "command: full names".</summary>
    public static readonly List<string> CommandLog = new List<string>();
    private static readonly List<nint> Browsers = new List<nint>();

    // The asset database: every tag, and the tags of each asset it knows by full name.
    private static readonly HashSet<string> Tags = new HashSet<string>();
    private static readonly Dictionary<string, HashSet<string>> AssetTags = new Dictionary<string, HashSet<string>>();
    private static readonly Dictionary<string, nint> Thumbnails = new Dictionary<string, nint>();

    public static readonly WxEditorApp* GApp = (WxEditorApp*)@new((uint)sizeof(WxEditorApp));
    public static readonly FGameAssetDatabase* GGameAssetDatabase = NewDatabase();
    public static readonly UEditorEngine* GUnrealEd = (UEditorEngine*)@new(1);
    private static readonly WxBrowserManager* BrowserManager = (WxBrowserManager*)@new(1);
    /// <summary>Non-zero while play-in-editor runs.</summary>
    public static int GIsPlayInEditorWorld;
    /// <summary>The editor setting that lets this user rename and destroy shared collections.</summary>
    public static bool bUserIsCollectionsAdmin;

    private static FGameAssetDatabase* NewDatabase() {
        FGameAssetDatabase* database = (FGameAssetDatabase*)@new((uint)sizeof(FGameAssetDatabase));
        database->bCanWriteCheckpoint = 1;
        database->bCanWriteJournal = 1;
        return database;
    }

    [DllImport("user32.dll")]
    public static extern int ShowWindow(HWND__* hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    public static extern int SetWindowPos(HWND__* hWnd, HWND__* hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    // ---- Memory, clock, strings and names

    public static void* @new(uint InSize) {
        byte* memory = (byte*)Marshal.AllocHGlobal((int)InSize);
        // The loop zeroes every byte, unlike C++ operator new, which leaves fresh storage
        // uninitialised. Records built on this memory start with zero fields, so the first
        // SetString call on a new string frees a null pointer, which delete skips.
        for (uint i = 0; i < InSize; ++i) {
            memory[i] = 0;
        }
        return memory;
    }

    public static void delete(void* InMemory) {
        if (InMemory != null) {
            Marshal.FreeHGlobal((IntPtr)InMemory);
        }
    }

    public static double appSeconds() {
        return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    }

    public static FGADAssetFullNameFNames* ConstructAssetFullNameFNames(FGADAssetFullNameFNames* InMemory) {
        *InMemory = new FGADAssetFullNameFNames();
        return InMemory;
    }

    public static TArray<FName>* ConstructNameArray(TArray<FName>* InMemory) {
        *InMemory = new TArray<FName>();
        return InMemory;
    }

    /// <summary>Writes a copy of the text into the engine string.</summary>
    public static void SetString(FString* OutString, string InText) {
        delete(OutString->Data);
        OutString->Data = (char*)Marshal.StringToHGlobalUni(InText);
        OutString->Num = InText.Length;
    }

    public static char* GetStringChars(FString* InString) {
        return InString->Data;
    }

    public static int GetStringLength(FString* InString) {
        return InString->Num;
    }

    public static string FStringToString(FString* InString) {
        return new string(InString->Data, 0, InString->Num);
    }

    /// <summary>The name for the text, added to the name table when it is new.</summary>
    public static FName FindName(string InText) {
        if (!NameIndices.TryGetValue(InText, out int index)) {
            index = NameList.Count;
            NameList.Add(InText);
            NameIndices.Add(InText, index);
            FString* text = (FString*)@new((uint)sizeof(FString));
            SetString(text, InText);
            NameStrings.Add((nint)text);
        }
        return new FName { Index = index };
    }

    public static string NameToString(FName InName) {
        return NameList[InName.Index];
    }

    public static List<string> NamesToStrings(TArray<FName> InNames) {
        List<string> texts = new List<string>();
        for (int i = 0; i < InNames.Num; ++i) {
            texts.Add(NameList[((FName*)InNames.Slot(i))->Index]);
        }
        return texts;
    }

    public static FString* GetNameString(int InNameIndex) {
        return (FString*)NameStrings[InNameIndex];
    }

    // ---- Array access

    public static int NumObjects(TArray<UObject> InArray) => InArray.Num;
    public static UObject* PopObject(TArray<UObject> InArray) => InArray.Pop();
    /// <summary>
    /// InSlack is ignored here and in EmptyPackages: the array is only emptied. An engine array's
    /// Empty would also keep room for that many elements.
    /// </summary>
    public static void EmptyObjects(TArray<UObject> InArray, int InSlack) => InArray.Empty();
    public static int NumPackages(TArray<UPackage> InArray) => InArray.Num;
    public static UPackage** GetPackage(TArray<UPackage> InArray, int InIndex) => (UPackage**)InArray.Slot(InIndex);
    public static void EmptyPackages(TArray<UPackage> InArray, int InSlack) => InArray.Empty();
    public static int NumClasses(TArray<UClass> InArray) => InArray.Num;
    public static UClass** GetClass(TArray<UClass> InArray, int InIndex) => (UClass**)InArray.Slot(InIndex);
    public static int NumNames(TArray<FName> InArray) => InArray.Num;
    public static FName* GetName(TArray<FName> InArray, int InIndex) => (FName*)InArray.Slot(InIndex);
    public static FString* GetNameString(TArray<FName> InArray, int InIndex) => GetNameString(((FName*)InArray.Slot(InIndex))->Index);
    public static int NumCommands(TArray<FObjectSupportedCommandType> InArray) => InArray.Num;
    public static FObjectSupportedCommandType* GetCommand(TArray<FObjectSupportedCommandType> InArray, int InIndex) => (FObjectSupportedCommandType*)InArray.Slot(InIndex);
    public static int NumBytes(TArray<byte> InArray) => InArray.Num;
    public static byte* GetByte(TArray<byte> InArray, int InIndex) => (byte*)InArray.Slot(InIndex);
    public static int NumAssetFullNames(FGADAssetFullNameFNames InNames) => InNames.FullNames.Num;

    // ---- The world that the host fills

    public static ClassRecord AddClass(string InName, string InBrowsableType, uint InBorderColor, string InFactoryFor = null) {
        ClassRecord record = new ClassRecord { Name = InName, BrowsableType = InBrowsableType, BorderColor = InBorderColor, FactoryFor = InFactoryFor };
        record.DefaultObject = (UObject*)@new((uint)sizeof(UObject));
        record.DefaultObject->Index = -1;
        SetString(&record.DefaultObject->Description, InFactoryFor ?? InName);
        Classes.Add(record);
        return record;
    }

    /// <summary>Adds a command that objects of the class offer; InName null makes a separator.</summary>
    public static void AddCommand(ClassRecord InClass, int InCommand, string InName, int InParentIndex = -1) {
        FObjectSupportedCommandType command = new FObjectSupportedCommandType { Command = InName == null ? -1 : InCommand, bIsEnabled = 1, ParentCmd = InParentIndex };
        SetString(&command.Name, InName ?? "");
        InClass.Commands.Add(command);
    }

    public static PackageRecord AddPackage(string InName, PackageRecord InOuter = null, int InFlags = 0, bool bInFullyLoaded = true) {
        PackageRecord record = new PackageRecord { Name = InName, Outer = InOuter, bFullyLoaded = bInFullyLoaded };
        record.Native = (UPackage*)@new((uint)sizeof(UPackage));
        record.Native->Index = Packages.Count;
        record.Native->PackageFlags = InFlags;
        Packages.Add(record);
        return record;
    }

    /// <summary>Adds an object to a package; the asset database learns of it too.</summary>
    public static ObjectRecord AddObject(PackageRecord InPackage, ClassRecord InClass, string InName, bool bInIsArchetype = false) {
        ObjectRecord record = new ObjectRecord { Name = InName, Class = InClass, Package = InPackage, bIsArchetype = bInIsArchetype };
        record.Native = (UObject*)@new((uint)sizeof(UObject));
        record.Native->Index = Objects.Count;
        Objects.Add(record);
        if (!AssetTags.ContainsKey(record.FullName)) {
            AssetTags.Add(record.FullName, new HashSet<string>());
        }
        return record;
    }

    public static PackageRecord PackageOf(UPackage* InPackage) => Packages[InPackage->Index];
    public static ObjectRecord ObjectOf(UObject* InObject) => Objects[InObject->Index];

    public static UPackage* FindPackage(string InPathName) {
        PackageRecord record = Packages.FirstOrDefault(p => string.Equals(p.PathName, InPathName, StringComparison.OrdinalIgnoreCase));
        return record == null ? null : record.Native;
    }

    /// <summary>Objects are in memory while their outermost package is fully loaded.</summary>
    public static IEnumerable<ObjectRecord> ObjectsInMemory() {
        return Objects.Where(o => o.Package.Outermost.bFullyLoaded);
    }

    /// <summary>The object in memory with this path name, or null.</summary>
    public static UObject* FindObject(string InPathName) {
        ObjectRecord record = ObjectsInMemory().FirstOrDefault(o => string.Equals(o.PathName, InPathName, StringComparison.OrdinalIgnoreCase));
        return record == null ? null : record.Native;
    }

    // ---- The asset database

    private static bool IsReadOnly(FGameAssetDatabase* InDatabase) {
        return InDatabase->bCanWriteCheckpoint == 0 && InDatabase->bCanWriteJournal == 0;
    }

    private static bool IsSystemTag(string InTag) {
        return InTag.StartsWith("[");
    }

    private static HashSet<string> TagsOfAsset(string InFullName) {
        if (!AssetTags.TryGetValue(InFullName, out HashSet<string> tags)) {
            tags = new HashSet<string>();
            AssetTags.Add(InFullName, tags);
        }
        return tags;
    }

    /// <summary>Every asset full name that the database knows.</summary>
    public static IEnumerable<string> GetAssetFullNames(FGameAssetDatabase* InDatabase) {
        return AssetTags.Keys;
    }

    public static void QueryAllTags(FGameAssetDatabase* InDatabase, out List<string> OutTags, ETagQueryOptions.Type InOptions) {
        OutTags = Tags.Where(t => InOptions == ETagQueryOptions.Type.AllTags || !IsSystemTag(t)).OrderBy(t => t).ToList();
    }

    public static void QueryTagsForAsset(FGameAssetDatabase* InDatabase, string InFullName, ETagQueryOptions.Type InOptions, out List<string> OutTags) {
        OutTags = TagsOfAsset(InFullName).Where(t => InOptions == ETagQueryOptions.Type.AllTags || !IsSystemTag(t)).ToList();
    }

    /// <summary>A tag needs a value: a name, or what follows a system tag's type.</summary>
    private static bool HasValue(string InTag) {
        return InTag.Substring(InTag.IndexOf(']') + 1).Length > 0;
    }

    public static bool CreateTag(FGameAssetDatabase* InDatabase, string InTag) {
        return !IsReadOnly(InDatabase) && HasValue(InTag) && Tags.Add(InTag);
    }

    public static bool DestroyTag(FGameAssetDatabase* InDatabase, string InTag) {
        if (IsReadOnly(InDatabase) || !Tags.Remove(InTag)) {
            return false;
        }
        foreach (HashSet<string> tags in AssetTags.Values) {
            tags.Remove(InTag);
        }
        return true;
    }

    /// <summary>Gives the assets of one tag another tag too; a move then destroys the first tag.</summary>
    public static bool CopyTag(FGameAssetDatabase* InDatabase, string InFromTag, string InToTag, bool bInMove) {
        if (IsReadOnly(InDatabase) || !Tags.Contains(InFromTag) || !HasValue(InToTag) || InFromTag == InToTag) {
            return false;
        }
        Tags.Add(InToTag);
        foreach (HashSet<string> tags in AssetTags.Values) {
            if (tags.Contains(InFromTag)) {
                tags.Add(InToTag);
            }
        }
        return !bInMove || DestroyTag(InDatabase, InFromTag);
    }

    public static string MakeSystemTag(ESystemTagType InType, string InValue) {
        return "[" + GADDefs.SystemTagTypeNames[(int)InType] + "]" + InValue;
    }

    private static string CollectionTag(string InName, EGADCollection.Type InType) {
        return MakeSystemTag(InType == EGADCollection.Type.Shared ? ESystemTagType.SharedCollection : ESystemTagType.UserCollection, InName);
    }

    public static bool CopyCollection(FGameAssetDatabase* InDatabase, string InFromName, EGADCollection.Type InFromType, string InToName, EGADCollection.Type InToType, bool bInMove) {
        return CopyTag(InDatabase, CollectionTag(InFromName, InFromType), CollectionTag(InToName, InToType), bInMove);
    }

    public static void QueryAssetsInCollection(FGameAssetDatabase* InDatabase, string InName, EGADCollection.Type InType, out List<string> OutAssetFullNames) {
        string tag = CollectionTag(InName, InType);
        OutAssetFullNames = AssetTags.Where(a => a.Value.Contains(tag)).Select(a => a.Key).ToList();
    }

    /// <summary>The names of the collections of one type.</summary>
    public static List<string> GetCollectionNames(FGameAssetDatabase* InDatabase, EGADCollection.Type InType) {
        string prefix = CollectionTag("", InType);
        return Tags.Where(t => t.StartsWith(prefix)).Select(t => t.Substring(prefix.Length)).OrderBy(n => n).ToList();
    }

    public static bool AddTagToAssets(FGameAssetDatabase* InDatabase, List<string> InFullNames, string InTag) {
        if (IsReadOnly(InDatabase) || InFullNames.Count == 0 || !Tags.Contains(InTag)) {
            return false;
        }
        foreach (string fullName in InFullNames) {
            TagsOfAsset(fullName).Add(InTag);
        }
        return true;
    }

    public static bool RemoveTagFromAssets(FGameAssetDatabase* InDatabase, List<string> InFullNames, string InTag) {
        if (IsReadOnly(InDatabase) || InFullNames.Count == 0) {
            return false;
        }
        foreach (string fullName in InFullNames) {
            TagsOfAsset(fullName).Remove(InTag);
        }
        return true;
    }

    /// <summary>Tags one asset in the local copy of the database, which stays writable.</summary>
    public static void LocallyAddTagToAsset(FGameAssetDatabase* InDatabase, string InFullName, string InTag, bool bInAddToCatalog) {
        TagsOfAsset(InFullName).Add(InTag);
        if (bInAddToCatalog) {
            Tags.Add(InTag);
        }
    }

    public static void LocallyRemoveTagFromAsset(FGameAssetDatabase* InDatabase, string InFullName, string InTag) {
        TagsOfAsset(InFullName).Remove(InTag);
    }

    // ---- Classes, factories, objects

    /// <summary>Can the package or asset with this path be loaded?</summary>
    public static bool IsAssetValidForLoading(string InPathName) {
        return FindPackage(InPathName) != null || Objects.Any(o => string.Equals(o.PathName, InPathName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Can the asset be placed in the level? Only objects in memory can.</summary>
    public static bool IsAssetValidForPlacing(string InPathName) {
        return FindObject(InPathName) != null;
    }

    public static UObject* GetDefaultObject(int InClassHandle, uint InFlags) {
        return Classes[InClassHandle - 1].DefaultObject;
    }

    public static void GetFactoryClasses(TArray<UClass> OutClasses) {
        for (int i = 0; i < Classes.Count; ++i) {
            if (Classes[i].FactoryFor != null) {
                OutClasses.AddPtr((UClass*)(nint)(i + 1));
            }
        }
    }

    /// <summary>Makes a new object with the factory in the package, which is then loaded and dirty.</summary>
    public static UObject* CreateObjectWithFactory(int InFactoryHandle, UPackage* InPackage) {
        ClassRecord made = Classes.First(c => c.Name == Classes[InFactoryHandle - 1].FactoryFor);
        PackageRecord package = PackageOf(InPackage);
        int number = 1;
        while (Objects.Any(o => o.Package == package && o.Name == "New" + made.Name + number)) {
            number++;
        }
        package.Outermost.bFullyLoaded = true;
        package.Outermost.bDirty = true;
        return AddObject(package, made, "New" + made.Name + number).Native;
    }

    public static void SelectObjects(TArray<UObject> InObjects) {
        Selection.Clear();
        for (int i = 0; i < InObjects.Num; ++i) {
            Selection.Add(ObjectOf(InObjects.Ptr(i)));
        }
    }

    /// <summary>The commands that the first object's class offers.</summary>
    public static void GetObjectCommands(TArray<UObject> InObjects, TArray<FObjectSupportedCommandType> OutCommands) {
        if (InObjects.Num > 0) {
            foreach (FObjectSupportedCommandType command in ObjectOf(InObjects.Ptr(0)).Class.Commands) {
                OutCommands.Add(command);
            }
        }
    }

    public static void ExecuteObjectCommand(TArray<UObject> InObjects, int InCommand) {
        List<string> names = new List<string>();
        for (int i = 0; i < InObjects.Num; ++i) {
            names.Add(ObjectOf(InObjects.Ptr(i)).FullName);
        }
        CommandLog.Add(InCommand + ": " + string.Join(", ", names));
    }

    // ---- Thumbnails

    /// <summary>The asset's thumbnail: 64 x 64 pixels of its class's colour, grey for an unknown class.</summary>
    public static FObjectThumbnail* GetThumbnail(string InFullName) {
        if (!Thumbnails.TryGetValue(InFullName, out nint thumbnail)) {
            string className = InFullName.Substring(0, Math.Max(0, InFullName.IndexOf(' ')));
            uint color = Classes.FirstOrDefault(c => c.Name == className)?.BorderColor ?? 0x808080u;
            FObjectThumbnail* created = (FObjectThumbnail*)@new((uint)sizeof(FObjectThumbnail));
            created->Width = 64;
            created->Height = 64;
            created->Data = new TArray<byte>();
            for (int i = 0; i < 64 * 64; ++i) {
                created->Data.Add((byte)color);
                created->Data.Add((byte)(color >> 8));
                created->Data.Add((byte)(color >> 16));
                created->Data.Add(255);
            }
            Thumbnails.Add(InFullName, thumbnail = (nint)created);
        }
        return (FObjectThumbnail*)thumbnail;
    }

    public static int GetThumbnailWidth(FObjectThumbnail* InThumbnail) => InThumbnail->Width;
    public static int GetThumbnailHeight(FObjectThumbnail* InThumbnail) => InThumbnail->Height;
    public static TArray<byte> GetThumbnailData(FObjectThumbnail* InThumbnail) => InThumbnail->Data;

    // ---- Packages

    public static ESourceControlState GetSourceControlState(UPackage* InPackage) => PackageOf(InPackage).SCCState;

    public static uint IsFullyLoaded(UPackage* InPackage) => PackageOf(InPackage).Outermost.bFullyLoaded ? 1u : 0u;

    /// <summary>Checks the packages out of source control, unless somebody else has them.</summary>
    public static void CheckOutPackages(TArray<UPackage> InPackages) {
        for (int i = 0; i < InPackages.Num; ++i) {
            if (InPackages.Ptr(i) != null && PackageOf(InPackages.Ptr(i)).SCCState != ESourceControlState.SCC_CheckedOutOther) {
                PackageOf(InPackages.Ptr(i)).SCCState = ESourceControlState.SCC_CheckedOut;
            }
        }
    }

    /// <summary>
    /// The packages that hold objects of the map's classes, with their outer packages, outer ones first.
    /// The category maps are not kept by this stand-in and are left untouched.
    /// </summary>
    public static void GetFilteredPackageList(TMap<FName, FName> InObjectTypes, FPackageCategoryMap* OutFilteredPackageMap, FPackageCategoryMap* OutGroupPackages, TArray<UPackage> OutPackages) {
        HashSet<PackageRecord> found = new HashSet<PackageRecord>();
        foreach (ObjectRecord obj in Objects.Where(o => InObjectTypes.Find(FindName(o.Class.Name)) != null)) {
            for (PackageRecord package = obj.Package; package != null; package = package.Outer) {
                found.Add(package);
            }
        }
        foreach (PackageRecord package in found.OrderBy(p => p.PathName, StringComparer.OrdinalIgnoreCase)) {
            OutPackages.AddPtr(package.Native);
        }
    }

    public static void LoadPackage(UPackage* InPackage) {
        PackageOf(InPackage).Outermost.bFullyLoaded = true;
    }

    public static void UnloadPackage(UPackage* InPackage) {
        PackageOf(InPackage).Outermost.bFullyLoaded = false;
    }

    public static bool SavePackage(UPackage* InPackage) {
        PackageOf(InPackage).Outermost.bDirty = false;
        return true;
    }

    /// <summary>The package's errors: each object of it that the asset database does not know.</summary>
    public static List<string> CheckPackageForErrors(UPackage* InPackage) {
        PackageRecord package = PackageOf(InPackage);
        return Objects.Where(o => o.Package.Outermost == package && !AssetTags.ContainsKey(o.FullName)).Select(o => o.FullName).ToList();
    }

    // ---- Browser panes

    /// <summary>Opens a new, shown browser pane.</summary>
    public static WxContentBrowserHost* NewBrowserHost() {
        WxContentBrowserHost* host = (WxContentBrowserHost*)@new((uint)sizeof(WxContentBrowserHost));
        host->PaneId = Browsers.Count;
        host->bShown = 1;
        Browsers.Add((nint)host);
        return host;
    }

    public static WxBrowserManager* GetBrowserManager(UEditorEngine* InEditor) => BrowserManager;

    public static int GetPaneId(WxBrowser* InBrowser) => InBrowser->PaneId;

    public static void ShowBrowser(WxBrowserManager* InManager, int InPaneId, uint bInShow) {
        ((WxContentBrowserHost*)Browsers[InPaneId])->bShown = (int)bInShow;
    }

    public static void CloseBrowser(WxContentBrowserHost* InHost) {
        InHost->bShown = 0;
    }

    public static WxContentBrowserHost* CloneBrowser(WxContentBrowserHost* InHost) {
        return NewBrowserHost();
    }

    public static void FloatOrDockBrowser(WxContentBrowserHost* InHost) {
        InHost->bFloating ^= 1;
    }
}
