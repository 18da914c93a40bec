/*
 * Holds the data types the browser's panels bind to and the backend interface they call.
 * AssetItem, ObjectContainerNode and Collection raise PropertyChanged for their changing values,
 * so bound views refresh. SourcesPanelModel keeps the package tree roots and both collection lists
 * in observable collections and walks the tree depth-first on demand. The enums, routed commands
 * and static classes hold shared names and constants. Utils loads localized text lazily and builds
 * the type-space-path full names that AssetItem.FullName and deferred selection compare.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ContentBrowser {

    /// <summary>
    /// What the front-end calls on the backend that hosts it.
    /// </summary>
    public interface IContentBrowserBackendInterface {
        void UpdateTagsCatalogue();
        /// <summary>
        /// The bool results of these calls decide, through MainControl.AddButton, whether the tags
        /// catalogue is refreshed.
        /// </summary>
        bool CreateTag(string InTag);
        bool DestroyTag(string InTag);
        /// <summary>
        /// The tags panel's Rename button calls this with bInMove true.
        /// </summary>
        bool CopyTag(string InCurrentTagName, string InNewTagName, bool bInMove);
        bool AddTagToAssets(ICollection<AssetItem> InAssets, string TagToAdd);
        bool RemoveTagFromAssets(ICollection<AssetItem> InAssets, string TagToRemove);
        bool CreateCollection(string InCollectionName, EBrowserCollectionType InType);
        void UpdateAssetsInView();
        List<string> GetObjectTypeFilterList();
        /// <summary>
        /// The asset view calls this only when at least one type is chosen.
        /// </summary>
        bool IsAssetAnyOfBrowsableTypes(AssetItem ItemToCheck, ICollection<string> BrowsableTypeNames);
        Color GetAssetVisualBorderColorForObjectTypeName(string InObjectTypeName);
        void PopulateObjectFactoryContextMenu(ContextMenu ctxMenu);
        void PopulateAssetContextMenu(ContextMenu InMenu);
    }

    public enum EBrowserCollectionType { SharedCollection, UserCollection }

    /// <summary>
    /// The prompts that the user can turn off; ShowConfirmationPrompt holds one entry for each.
    /// </summary>
    public enum ConfirmationPromptType { DestroyTag, DestroyCollection, RemoveTagFromAssets, RemoveAssetsFromCollection }

    /// <summary>
    /// Its only value is Default, and RequestFilterRefresh ignores it.
    /// </summary>
    public enum RefreshFlags { Default }

    [Flags]
    public enum QueryUpdateMode { Complete = 1, QuickUpdate = 2 }

    [Flags]
    public enum AssetStatusUpdateFlags { AUF_FromTransaction = 1 }

    public enum EContentBrowserQueryState { Idle, StartNewQuery, GatherObjects, AddLoadedAssets, AddNonLoadedAssets }

    /// <summary>
    /// A set of engine names, which compare without case.
    /// </summary>
    public class NameSet : HashSet<string> {
        /// <summary>
        /// "Rocks" and "ROCKS" count as one entry.
        /// </summary>
        public NameSet() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    /// <summary>
    /// One asset in the asset view.
    /// </summary>
    public class AssetItem : INotifyPropertyChanged {
        private ImageSource ThumbnailImage;

        public AssetItem(string InAssetType, string InFullyQualifiedPath, bool bInIsArchetype) {
            AssetType = InAssetType;
            FullyQualifiedPath = InFullyQualifiedPath;
            IsArchetype = bInIsArchetype;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string AssetType { get; }
        public string FullyQualifiedPath { get; }
        public bool IsArchetype { get; }
        /// <summary>
        /// Gives the text after the last dot: "Rocks.Diffuse.Granite_D" gives "Granite_D". With no
        /// dot, LastIndexOf gives -1 and the start is 0, so the whole path is returned.
        /// </summary>
        public string Name => FullyQualifiedPath.Substring(FullyQualifiedPath.LastIndexOf('.') + 1);
        /// <summary>
        /// For example, type "Texture2D" and path "Rocks.Granite_N" give "Texture2D
        /// Rocks.Granite_N". Deferred selection compares against this form.
        /// </summary>
        public string FullName => Utils.MakeFullName(AssetType, FullyQualifiedPath);

        public ImageSource Thumbnail {
            get { return ThumbnailImage; }
            set {
                ThumbnailImage = value;
                // Raised on every set, even when the value has not changed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
            }
        }
    }

    public class AssetSelectionChangedEventArgs : EventArgs { }

    /// <summary>
    /// A package or group in the sources panel's tree.
    /// </summary>
    public class ObjectContainerNode : INotifyPropertyChanged {
        public enum TreeNodeIconType { SCC_Normal, SCC_CheckedOut, SCC_NotAtHeadRevision, SCC_OpenForAdd, SCC_CheckedOutOther, SCC_Untracked, SCC_Deleted }

        private bool bIsSelected;
        private TreeNodeIconType Icon;

        public ObjectContainerNode(string InName, ObjectContainerNode InParent) {
            Name = InName;
            Parent = InParent;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }
        public ObjectContainerNode Parent { get; }
        public ObservableCollection<ObjectContainerNode> Children { get; } = new ObservableCollection<ObjectContainerNode>();
        /// <summary>
        /// Built recursively from the root: Diffuse under Rocks gives "Rocks.Diffuse".
        /// </summary>
        public string PathName => Parent == null ? Name : Parent.PathName + "." + Name;
        /// <summary>
        /// Follows Parent up to the root; a root returns itself.
        /// </summary>
        public ObjectContainerNode Outermost => Parent == null ? this : Parent.Outermost;

        public bool IsSelected {
            get { return bIsSelected; }
            set { bIsSelected = value; Changed(nameof(IsSelected)); }
        }

        public TreeNodeIconType NodeIcon {
            get { return Icon; }
            set { Icon = value; Changed(nameof(NodeIcon)); }
        }

        private void Changed(string InProperty) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(InProperty));
        }
    }

    /// <summary>
    /// A shared or private collection with the number of its assets.
    /// </summary>
    public class Collection : INotifyPropertyChanged {
        private int AssetCount;

        public Collection(string InName) {
            Name = InName;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }
        /// <summary>
        /// For example, "Favorites (2)".
        /// </summary>
        public string DisplayText => Name + " (" + AssetCount + ")";

        public int NumAssets {
            get { return AssetCount; }
            set {
                AssetCount = value;
                // Raises DisplayText rather than NumAssets, because the lists bind to DisplayText.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayText)));
            }
        }
    }

    /// <summary>
    /// What the sources panel shows: the package tree and the collections.
    /// </summary>
    public class SourcesPanelModel {
        public ObservableCollection<ObjectContainerNode> RootNodes { get; } = new ObservableCollection<ObjectContainerNode>();
        public ObservableCollection<Collection> SharedCollections { get; } = new ObservableCollection<Collection>();
        public ObservableCollection<Collection> PrivateCollections { get; } = new ObservableCollection<Collection>();

        /// <summary>Adds the top-level nodes to the list.</summary>
        public void GetChildNodes(List<ObjectContainerNode> OutNodes) {
            // Appends only the roots, without clearing OutNodes first.
            OutNodes.AddRange(RootNodes);
        }

        public IEnumerable<ObjectContainerNode> AllNodes() {
            // The stack is seeded with the roots and yields lazily, pre-order. The last pushed
            // node is popped first, so roots and children are visited in reverse order.
            Stack<ObjectContainerNode> pending = new Stack<ObjectContainerNode>(RootNodes);
            while (pending.Count > 0) {
                ObjectContainerNode node = pending.Pop();
                yield return node;
                foreach (ObjectContainerNode child in node.Children) {
                    pending.Push(child);
                }
            }
        }

        public ObjectContainerNode FindNode(string InPathName) {
            // Matches the path ignoring case and returns the first match in traversal order, or
            // null if none matches.
            return AllNodes().FirstOrDefault(n => string.Equals(n.PathName, InPathName, StringComparison.OrdinalIgnoreCase));
        }

        public void RemovePackage(ObjectContainerNode InNode) {
            if (InNode != null) {
                (InNode.Parent == null ? RootNodes : InNode.Parent.Children).Remove(InNode);
            }
        }
    }

    public static class PackageCommands {
        /// <summary>
        /// A MenuItem with no header shows its command's text, so these strings are the menu
        /// labels.
        /// </summary>
        public static readonly RoutedUICommand FullyLoadPackage = new RoutedUICommand("Fully Load", "FullyLoadPackage", typeof(PackageCommands));
        public static readonly RoutedUICommand UnloadPackage = new RoutedUICommand("Unload", "UnloadPackage", typeof(PackageCommands));
        public static readonly RoutedUICommand CheckErrors = new RoutedUICommand("Check For Errors", "CheckErrors", typeof(PackageCommands));
    }

    public static class CollectionCommands {
        public static readonly RoutedUICommand Rename = new RoutedUICommand("Rename To The Name Above", "Rename", typeof(CollectionCommands));
        public static readonly RoutedUICommand CreateSharedCopy = new RoutedUICommand("Create Shared Copy", "CreateSharedCopy", typeof(CollectionCommands));
        public static readonly RoutedUICommand CreatePrivateCopy = new RoutedUICommand("Create Private Copy", "CreatePrivateCopy", typeof(CollectionCommands));
        public static readonly RoutedUICommand Destroy = new RoutedUICommand("Destroy", "Destroy", typeof(CollectionCommands));
    }

    /// <summary>
    /// The owner type of the New menu's commands.
    /// </summary>
    public static class ObjectFactoryCommands { }

    public static class CBDefs {
        /// <summary>Whether the tags catalogue lists system tags.</summary>
        public static bool ShowSystemTags = false;
    }

    /// <summary>
    /// Definitions shared with the game asset database.
    /// </summary>
    public static class GADDefs {
        /// <summary>
        /// The value passed as InMaxTagLength wherever EngineTagDefs is built from it.
        /// </summary>
        public const int MaxTagLength = 64;
        /// <summary>Indexed by ESystemTagType; 3 and 4 are not used by the browser.</summary>
        public static readonly string[] SystemTagTypeNames = { "Invalid", "SharedCollection", "PrivateCollection", "", "", "Unverified", "Ghost" };
    }

    public static class TagUtils {
        public class EngineTagDefs {
            public EngineTagDefs(int InMaxTagLength, char InSystemTagPreDelimiter, char InSystemTagPostDelimiter) {
                MaxTagLength = InMaxTagLength;
                SystemTagPreDelimiter = InSystemTagPreDelimiter;
                SystemTagPostDelimiter = InSystemTagPostDelimiter;
            }

            public int MaxTagLength { get; }
            public char SystemTagPreDelimiter { get; }
            public char SystemTagPostDelimiter { get; }
        }

        public static bool AnyElementsInCommon(ICollection<string> InFirst, ICollection<string> InSecond) {
            // True if any element of the first collection is in the second. An empty first
            // collection gives false. The second collection's Contains decides matches, so a
            // NameSet ignores case.
            return InFirst.Any(InSecond.Contains);
        }
    }

    public static class Utils {
        private static Dictionary<string, string> LocalizedText;

        /// <summary>The text of a key from Localization.int; a missing key gives the key back.</summary>
        public static string Localize(string InKey) {
            // The resource is read once, on the first call; later calls use the cached dictionary.
            if (LocalizedText == null) {
                LocalizedText = new Dictionary<string, string>();
                using (StreamReader reader = new StreamReader(typeof(Utils).Assembly.GetManifestResourceStream("ContentBrowser.Localization.int"))) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        int equals = line.IndexOf('=');
                        // A line needs an '=' after at least one character, so "=x" is skipped.
                        // Only the first '=' splits: "A=b=c" gives key "A" and value "b=c". A
                        // later duplicate key overwrites an earlier one.
                        if (equals > 0) {
                            LocalizedText[line.Substring(0, equals)] = line.Substring(equals + 1);
                        }
                    }
                }
            }
            return LocalizedText.TryGetValue(InKey, out string text) ? text : InKey;
        }

        /// <summary>An asset's full name: its type, a space, its path.</summary>
        public static string MakeFullName(string InAssetType, string InPath) {
            return InAssetType + " " + InPath;
        }
    }
}
