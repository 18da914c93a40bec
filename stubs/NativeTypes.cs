// Stand-in for the native engine and editor that host the content browser: the native containers,
// structs and enums that the browser uses by pointer. The real ones live in the host program, which
// can't be had here; these hold their data in unmanaged memory that Module1 allocates.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnrealEd { }
namespace UnrealEngine { }
namespace OutputWindow { }

/// <summary>
/// An engine string: its characters and their count (no terminator counted).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public unsafe struct FString {
    public char* Data;
    public int Num;
}

/// <summary>
/// An engine name: the index of the string in the engine's name table.
/// </summary>
public struct FName {
    public int Index;
}

/// <summary>
/// Marks the engine objects that containers hold by pointer rather than by value.
/// </summary>
public interface INativeObject { }

[StructLayout(LayoutKind.Explicit, Size = 80)]
public struct UObject : INativeObject {
    [FieldOffset(0)] public int Index;
    /// <summary>On a factory's default object: what the factory makes, as the New menu shows it.</summary>
    [FieldOffset(68)] public FString Description;
}

[StructLayout(LayoutKind.Explicit, Size = 232)]
public struct UPackage : INativeObject {
    [FieldOffset(0)] public int Index;
    /// <summary>Package flags; 8 marks a cooked package.</summary>
    [FieldOffset(224)] public int PackageFlags;
}

/// <summary>
/// Class arrays hold a small class handle (the class's index + 1) in each slot.
/// </summary>
public struct UClass : INativeObject { }

[StructLayout(LayoutKind.Explicit, Size = 216)]
public struct FGameAssetDatabase {
    /// <summary>The database is read-only while both of these are zero.</summary>
    [FieldOffset(200)] public int bCanWriteCheckpoint;
    [FieldOffset(208)] public int bCanWriteJournal;
}

public struct FObjectThumbnail {
    public int Width;
    public int Height;
    /// <summary>BGR32 pixels, four bytes each.</summary>
    public TArray<byte> Data;
}

[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct FObjectSupportedCommandType {
    /// <summary>The command id, or -1 for a separator.</summary>
    public int Command;
    public FString Name;
    public int bIsEnabled;
    /// <summary>Index of the parent entry in the same array, or -1 at the top level.</summary>
    public int ParentCmd;
}

/// <summary>
/// The full names ("Class Outer.Name") of assets that a database query found.
/// </summary>
public struct FGADAssetFullNameFNames {
    public TArray<FName> FullNames;

    public FGADAssetFullNameFNames() {
        FullNames = new TArray<FName>();
    }
}

/// <summary>
/// A browser pane of the editor; WxBrowser shares its first field, the pane id.
/// </summary>
public struct WxContentBrowserHost {
    public int PaneId;
    public int bShown;
    public int bFloating;
}

public struct WxBrowser {
    public int PaneId;
}

[StructLayout(LayoutKind.Sequential, Size = 200)]
public struct WxEditorApp { }
public struct UEditorEngine { }
public struct WxBrowserManager { }
public struct HWND__ { }
public struct FContentBrowser { }
public struct FLabelRenderer { }
public struct FPackageCategoryMap { }

public enum ESourceControlState {
    SCC_ReadOnly,
    SCC_CheckedOut,
    SCC_NotAtHeadRevision,
    SCC_OpenForAdd,
    SCC_CheckedOutOther,
    SCC_Untracked,
    SCC_Deleted
}

/// <summary>
/// Kinds of system tag; a system tag is written "[" + type name + "]" + value.
/// </summary>
public enum ESystemTagType {
    SharedCollection = 1,
    UserCollection = 2,
    Unverified = 5,
    Ghost = 6
}

public static class ETagQueryOptions {
    public enum Type { AllTags, SkipSystemTags }
}

public static class EGADCollection {
    public enum Type { Shared, User }
}

internal unsafe struct ArrayData {
    public byte* Items;
    public int Num;
    public int Max;
}

/// <summary>
/// A growable array in unmanaged memory. Copies share the same storage, as the engine's arrays do
/// when passed by value. Engine objects are held by pointer, everything else by value.
/// </summary>
public unsafe struct TArray<T> : IDisposable where T : unmanaged {
    private static readonly int ElementSize = typeof(INativeObject).IsAssignableFrom(typeof(T)) ? sizeof(nint) : sizeof(T);
    private ArrayData* Data;

    public TArray() {
        Data = (ArrayData*)Module1.@new((uint)sizeof(ArrayData));
    }

    public int Num => Data->Num;

    /// <summary>The address of element i.</summary>
    public void* Slot(int i) {
        if ((uint)i >= (uint)Data->Num) {
            throw new IndexOutOfRangeException();
        }
        return Data->Items + (long)i * ElementSize;
    }

    /// <summary>Element i of an array of engine objects.</summary>
    public T* Ptr(int i) {
        return *(T**)Slot(i);
    }

    public void Add(T InItem) {
        *(T*)Grow() = InItem;
    }

    public void AddPtr(T* InItem) {
        *(T**)Grow() = InItem;
    }

    public T* Pop() {
        T* last = Ptr(Data->Num - 1);
        Data->Num--;
        return last;
    }

    public void Empty() {
        Data->Num = 0;
    }

    public void Dispose() {
        if (Data != null) {
            Module1.delete(Data->Items);
            Module1.delete(Data);
            Data = null;
        }
    }

    private void* Grow() {
        if (Data->Num == Data->Max) {
            Data->Max = Math.Max(4, Data->Max * 2);
            byte* items = (byte*)Module1.@new((uint)(Data->Max * ElementSize));
            Buffer.MemoryCopy(Data->Items, items, Data->Max * ElementSize, Data->Num * ElementSize);
            Module1.delete(Data->Items);
            Data->Items = items;
        }
        return Data->Items + (long)(Data->Num++) * ElementSize;
    }
}

/// <summary>
/// A map in unmanaged memory: keys and values in step.
/// </summary>
public struct TMap<K, V> where K : unmanaged where V : unmanaged {
    public TArray<K> Keys;
    public TArray<V> Values;

    public TMap() {
        Keys = new TArray<K>();
        Values = new TArray<V>();
    }

    public unsafe V* Find(K InKey) {
        for (int i = 0; i < Keys.Num; ++i) {
            if (EqualityComparer<K>.Default.Equals(*(K*)Keys.Slot(i), InKey)) {
                return (V*)Values.Slot(i);
            }
        }
        return null;
    }

    public unsafe void Set(K InKey, V InValue) {
        V* value = Find(InKey);
        if (value != null) {
            *value = InValue;
        } else {
            Keys.Add(InKey);
            Values.Add(InValue);
        }
    }
}

/// <summary>
/// A map whose changes the editor's undo buffer would record; here a plain map.
/// </summary>
public sealed class TTransactibleMap<K, V> : IDisposable {
    private readonly Dictionary<K, V> Pairs = new Dictionary<K, V>();

    public void Set(K InKey, V InValue) {
        Pairs[InKey] = InValue;
    }

    public void Dispose() {
        Pairs.Clear();
    }
}

/// <summary>
/// Owns one unmanaged object allocated with Module1.@new.
/// </summary>
public sealed unsafe class TSharedPtr<T> : IDisposable where T : unmanaged {
    private T* Object;

    public void Reset(T* InObject) {
        if (Object != null && Object != InObject) {
            Module1.delete(Object);
        }
        Object = InObject;
    }

    /// <summary>Takes a copy of the value in new unmanaged memory.</summary>
    public void Reset(T InValue) {
        T* copy = (T*)Module1.@new((uint)sizeof(T));
        *copy = InValue;
        Reset(copy);
    }

    /// <summary>Hands the object on without deleting it, and holds nothing.</summary>
    public T* Release() {
        T* released = Object;
        Object = null;
        return released;
    }

    public T Get() {
        return *Object;
    }

    public T op_MemberSelection() {
        return *Object;
    }

    public bool IsValid() {
        return Object != null;
    }

    public bool op_Implicit() {
        return Object != null;
    }

    public void Dispose() {
        Reset(null);
    }
}

/// <summary>
/// A native handle to a managed object.
/// </summary>
public sealed class gcroot<T> : IDisposable where T : class {
    private T Target;

    public gcroot() { }

    public gcroot(gcroot<T> InOther) {
        Target = InOther.Target;
    }

    public T @get() {
        return Target;
    }

    public void reset(T InTarget) {
        Target = InTarget;
    }

    public T release() {
        T target = Target;
        Target = null;
        return target;
    }

    public T op_MemberSelection() {
        return Target;
    }

    public void Dispose() {
        Target = null;
    }
}
