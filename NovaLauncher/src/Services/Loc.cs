using System.IO;
using System.Text.Json;

namespace NovaLauncher.Services;

public static class Loc
{
    public static string Current { get; private set; } = "zh-CN";

    // 当前语言的原文→译文表
    private static readonly Dictionary<string, string> Map = new();
    // 全部语言包
    private static readonly Dictionary<string, Dictionary<string, string>> Packs = new(StringComparer.OrdinalIgnoreCase);
    // 语言包名称（设置页语言列表用）
    private static readonly List<string> PackNames = new();
    private static readonly string Dir = Path.Combine(AppContext.BaseDirectory, "Languages");
    private static bool _loaded;
    // 界面是否已被翻译成非中文（启动快路下决定是否需要扫描回中文）
    private static bool _uiTranslated;

    public static event Action? Changed;

    public static void LoadAll()
    {
        // Runs once per process; packs added to the folder later are not picked up, and a missing
        // folder still marks loading as done.
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!Directory.Exists(Dir)) return;
            foreach (var file in Directory.GetFiles(Dir, "*.json"))
            {
                try
                {
                    var dict = new Dictionary<string, string>();
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        dict[prop.Name] = prop.Value.GetString() ?? "";
                    // The file name without extension is the language code, e.g. "en-US.json"
                    // becomes "en-US"; a second file with the same name in other casing replaces
                    // the first.
                    var lang = Path.GetFileNameWithoutExtension(file);
                    Packs[lang] = dict;
                    if (!PackNames.Contains(lang)) PackNames.Add(lang);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>设置页语言列表（真源：仅 Languages/*.json 内置语言包）。</summary>
    public static IReadOnlyList<string> AllLanguages
    {
        get
        {
            LoadAll();
            // zh-CN is always listed first because it is the built-in source language and needs no
            // pack.
            var list = new List<string> { "zh-CN" };
            // 语言包为唯一真源
            foreach (var name in PackNames)
                if (!list.Contains(name)) list.Add(name);
            return list;
        }
    }

    public static void Set(string lang)
    {
        if (string.IsNullOrEmpty(lang)) lang = "zh-CN";
        Current = lang;
        Map.Clear();
        if (lang != "zh-CN" && Packs.TryGetValue(lang, out var p))
            foreach (var kv in p) Map[kv.Key] = kv.Value;
        // 启动快路下界面仍是中文源文且目标为中文 → 无需扫描整棵树
        bool needsScan = !App.StartupFast || Current != "zh-CN" || _uiTranslated;
        if (needsScan)
        {
            var mainWin = System.Windows.Application.Current?.MainWindow;
            if (mainWin != null) ApplyTree(mainWin);
            // Remembered so a later switch back to zh-CN still walks the tree to put the original
            // text back; with an empty map the login strings or English may still have changed it.
            _uiTranslated = Current != "zh-CN";
        }
        Changed?.Invoke();
    }

    /// <summary>当前语言标记（调试用）。</summary>
    public static string DebugNavLabel() => Current;

    public static string T(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // An empty translation counts as missing, so lookup falls through to login strings, then
        // English, then the source text.
        if (Map.TryGetValue(s, out var v) && v.Length > 0) return v; // 非空译文才命中
        if (Current != "zh-CN" && LoginTranslations.TryGet(Current, s, out var login)) return login;
        if (Current != "zh-CN" && Packs.TryGetValue("en-US", out var en) && en.TryGetValue(s, out var f) && f.Length > 0) return f;
        return s;
    }

    public static void Apply(System.Windows.DependencyObject root)
    {
        if (root is null) return;
        // In the fast startup path the interface still shows its Chinese source text, so with
        // zh-CN active and nothing translated yet there is nothing to restore and the walk is
        // skipped.
        if (App.StartupFast && Current == "zh-CN" && !_uiTranslated) return;
        ApplyTree(root);
    }

    private static void ApplyTree(System.Windows.DependencyObject root)
    {
        Apply(root, new HashSet<System.Windows.DependencyObject>());
    }

    private static void Apply(System.Windows.DependencyObject root, HashSet<System.Windows.DependencyObject> seen)
    {
        // Guards against visiting one element twice within a single walk.
        if (!seen.Add(root)) return;
        try
        {
            if (root is System.Windows.Controls.TextBlock tb) VisitText(tb);
            if (root is System.Windows.Controls.ContentControl cc) VisitContent(cc);
        }
        catch { }
        int count = 0;
        try { count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); }
        catch { }
        for (int i = 0; i < count; i++)
            Apply(System.Windows.Media.VisualTreeHelper.GetChild(root, i), seen);
    }

    private static void VisitText(System.Windows.Controls.TextBlock tb)
    {
        // TextBlocks built from several inlines, or from one that is not a Run, are left alone.
        // Setting Text makes a single Run, so the Run loop below only sees that one.
        if (tb.Inlines.Count > 1 || tb.Inlines.FirstInline is not (null or System.Windows.Documents.Run)) return;
        // The first text seen is kept as the original, so every later language is translated from
        // the source text rather than from a previous translation. Text that code set since the
        // last walk becomes the new original.
        var orig = Originals.GetOrCreateValue(tb);
        if (orig.Text is null || tb.Text != orig.Shown) orig.Text = tb.Text;
        tb.Text = orig.Shown = Localize(orig.Text!);
        foreach (var inline in tb.Inlines)
        {
            if (inline is System.Windows.Documents.Run run)
            {
                orig.Text ??= run.Text;
                run.Text = Localize(run.Text);
            }
        }
    }

    private static void VisitContent(System.Windows.Controls.ContentControl cc)
    {
        if (cc.Content is not string s || s.Length == 0) return;
        var orig = Originals.GetOrCreateValue(cc);
        if (orig.Content is null || s != orig.Shown) orig.Content = s;
        cc.Content = orig.Shown = Localize(orig.Content);
    }

    private static string Localize(string original)
    {
        // zh-CN returns the source unchanged, which restores the original text when switching
        // back.
        if (Current == "zh-CN" || original.Length == 0) return original;
        if (Map.TryGetValue(original, out var v) && v.Length > 0) return v;
        if (LoginTranslations.TryGet(Current, original, out var login)) return login;
        if (Packs.TryGetValue("en-US", out var en) && en.TryGetValue(original, out var f) && f.Length > 0) return f;
        return original;
    }

    // 控件原文快照（弱表，不延长控件生命周期）
    private sealed class Orig
    {
        public string? Text;    // TextBlock.Text 原文
        public string? Content; // ContentControl.Content 原文
        public string? Shown;   // the text the last walk set
    }
    /// <summary>
    /// Keys are held weakly, so closed controls can still be collected.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Orig> Originals = new();
}
