// The example host: does the native editor's part for one content browser (Windows only, as WPF is).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

internal static unsafe class Program {

    [STAThread]
    private static void Main() {
        Application application = new Application();
        // The records returned by these calls are kept so that the commands and objects below can
        // refer to them. The fourth call's result is not kept.
        Module1.ClassRecord texture = Module1.AddClass("Texture2D", "Textures", 0xC04040);
        Module1.ClassRecord material = Module1.AddClass("Material", "Materials", 0x40C040);
        Module1.ClassRecord sound = Module1.AddClass("SoundCue", "Sounds", 0x4040C0);
        Module1.AddClass("MaterialFactoryNew", null, 0, "Material");
        Module1.AddCommand(texture, 15432, "Preview");
        Module1.AddCommand(texture, 8243, "Properties");
        Module1.AddCommand(material, 8243, "Properties");
        Module1.PackageRecord rocks = Module1.AddPackage("Rocks");
        Module1.AddObject(rocks, material, "Granite");
        Module1.AddObject(Module1.AddPackage("Diffuse", rocks), texture, "Granite_D");
        // The wind record is kept because its FullName is what both tagging calls below identify
        // the asset by.
        Module1.ObjectRecord wind = Module1.AddObject(Module1.AddPackage("Ambient", null, 0, false), sound, "Wind");
        Module1.CreateTag(Module1.GGameAssetDatabase, "Outdoor");
        Module1.AddTagToAssets(Module1.GGameAssetDatabase, new List<string> { wind.FullName }, "Outdoor");
        // The system tag name is built once and used for both the creation and the tagging, so the
        // two calls refer to the same string.
        string favorites = Module1.MakeSystemTag(ESystemTagType.SharedCollection, "Favorites");
        Module1.CreateTag(Module1.GGameAssetDatabase, favorites);
        Module1.AddTagToAssets(Module1.GGameAssetDatabase, new List<string> { wind.FullName }, favorites);

        Grid client = new Grid();
        Window window = new Window { Title = "Content Browser", Width = 1100, Height = 700, Content = client };
        // EnsureHandle creates the native window before it is shown, so the browser can be set up
        // inside it before Run. The IntPtr is cast to the native handle pointer, which is why the
        // class is unsafe.
        HWND__* handle = (HWND__*)new WindowInteropHelper(window).EnsureHandle();
        MContentBrowserControl browser = new MContentBrowserControl();
        browser.InitContentBrowser(Module1.NewBrowserHost(), handle);
        // Each time the grid's size changes, the browser is resized to cover the whole client area
        // from its top-left corner. Fractional sizes are truncated to int.
        client.SizeChanged += (Sender, Args) => browser.Resize(handle, 0, 0, (int)Args.NewSize.Width, (int)Args.NewSize.Height);

        // The DispatcherTimer raises Tick on the UI thread, so browser.Tick runs on the same
        // thread as the rest of the window, about every 30 ms.
        DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        timer.Tick += (Sender, Args) => browser.Tick();
        timer.Start();
        // A moment later the editor imports a texture and shows it in the browser.
        DispatcherTimer import = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        import.Tick += (Sender, Args) => {
            import.Stop();
            // The array is disposed at the end of the block, after both requests have been made
            // with it.
            using (TArray<UObject> imported = new TArray<UObject>()) {
                imported.AddPtr(Module1.AddObject(rocks, texture, "Granite_N").Native);
                browser.RequestPackageListUpdate(null);
                browser.RequestSyncToObjects(imported);
            }
        };
        import.Start();
        // The tick timer is stopped before the browser is disposed, so no later Tick reaches a
        // disposed browser.
        window.Closed += (Sender, Args) => {
            timer.Stop();
            browser.Dispose();
        };
        // Run shows the window and processes messages until it closes.
        application.Run(window);
    }
}
