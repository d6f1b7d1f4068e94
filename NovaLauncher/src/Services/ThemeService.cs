/*
 * Computes the app's accent colour from a preset or a custom base plus hue, saturation and
 * lightness settings, then rebuilds shared brushes in the application resources from it.
 * EffectiveAccentHex picks the base hex, and Adjust shifts it in HSL space through RgbToHsl and
 * HslToRgb. Apply passes the result to Ui.ApplyAccent and builds frozen page, sidebar, hero and
 * banner brushes plus a logo brush. It tints from the neutral stops of a light or dark palette
 * that ActivePalette loads once per mode and keeps in two static fields. With a background image,
 * page and sidebar brushes get partial alpha so the image shows through.
 */
using System.Windows;
using System.Windows.Media;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

/// <summary>
/// 应用强调色 —— 预设主题（晴空蓝 / 海雾青 / 星语紫 / 樱粉 / 落日橙 / 森木绿…）
/// + 细粒度调整（色相 / 饱和度 / 明度）。
///
/// 以当前深浅色板为底，重建页面背景、侧栏、Hero、Banner 与 Logo 画刷；
/// 背景图开启时页面区 / 侧栏半透明。
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// Cached palette dictionaries, one per mode, filled lazily under a lock by ActivePalette and
    /// never cleared here, so each theme XAML is loaded at most once per process.
    /// </summary>
    private static ResourceDictionary? _lightPalette;
    private static ResourceDictionary? _darkPalette;

    /// <summary>
    /// Each entry pairs a settings key, a display label and a base hex colour; the first entry is
    /// PresetLabel's fallback, and its hex matches the literal default in EffectiveAccentHex.
    /// </summary>
    public static readonly (string key, string label, string hex)[] Presets =
    [
        ("nova",     "晴空蓝",   "#1370F3"),  // 默认
        ("ocean",    "海雾青",   "#3FB6A8"),
        ("violet",   "星语紫",   "#7B61FF"),
        ("sakura",   "樱粉",     "#E86FA8"),
        ("sunset",   "落日橙",   "#FF7A00"),
        ("forest",   "森木绿",   "#57B85A"),
        ("crimson",  "曙红",     "#E8452C"),
        ("gold",     "暖沙金",   "#F2B300"),
        ("graphite", "石墨灰",   "#4A4A52"),
    ];

    /// <summary>
    /// Maps a theme key to a label: "custom" has its own label, a known key gets its preset label,
    /// and any other key, null or empty included, gets the first preset's label.
    /// </summary>
    public static string PresetLabel(string key)
    {
        if (key == "custom") return "自定义";
        foreach (var t in Presets) if (t.key == key) return t.label;
        return Presets[0].label;
    }

    /// <summary>预设 × 细粒度微调叠加后的强调色。</summary>
    public static string EffectiveAccentHex()
    {
        var s = App.Settings;
        var baseHex = s.AccentColor;
        // Only the custom style uses the stored AccentColor; other styles start from the default
        // hex and are overwritten by the matching preset, so an unknown style key keeps the
        // default.
        if (s.ThemeStyle != "custom")
        {
            baseHex = "#1370F3";
            foreach (var t in Presets) if (t.key == s.ThemeStyle) baseHex = t.hex;
        }
        try
        {
            // An unparsable hex throws here and is caught below, which returns the default colour
            // without any adjustment.
            var c = (Color)ColorConverter.ConvertFromString(baseHex);
            // A fully transparent colour is made opaque so the accent cannot vanish, e.g.
            // #001370F3 becomes #FF1370F3.
            if (c.A == 0) c = Color.FromArgb(255, c.R, c.G, c.B);
            c = Adjust(c, s.HueShift, s.SatLevel, s.LightLevel);
            // Alpha is dropped, so the result is always a six-digit #RRGGBB string.
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        catch { return "#1370F3"; }
    }

    /// <summary>在该强调色上做 hue / sat / light 调整（HSL 域），Alpha 不变。</summary>
    public static Color Adjust(Color c, double hueShift, double satLevel, double lightLevel)
    {
        // RGB ↔ HSL 转换（h 0…360，s 0…1，l 0…1）
        RgbToHsl(c, out var h, out var s, out var l);

        // C# % keeps the dividend's sign, so hue is wrapped back into [0,360), e.g. hue 20 with
        // shift -50 gives -30, corrected to 330.
        h = (h + hueShift) % 360.0; if (h < 0) h += 360.0;
        // satLevel is a percentage multiplier: 100 keeps saturation, 50 halves it, and zero or
        // negative is treated as 1%, giving near grey; the result is clamped to [0,1].
        s = MathCompat.Clamp(s * (satLevel <= 0 ? 0.01 : satLevel / 100.0), 0, 1);
        // lightLevel is an additive percentage, e.g. +10 turns 0.45 into 0.55; the clamp to
        // [0.02,0.98] keeps the colour off pure black and pure white.
        l = MathCompat.Clamp(l + lightLevel / 100.0, 0.02, 0.98);
        var res = HslToRgb(h, s, l, c.A);
        return res;
    }

    // standard HSL (h in [0,360), s,l in [0,1])
    private static void RgbToHsl(Color c, out double h, out double s, out double l)
    {
        var r = c.R / 255.0; var g = c.G / 255.0; var b = c.B / 255.0;
        var max = Math.Max(r, Math.Max(g, b)); var min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2;
        // When all channels are equal within 1e-6 the colour is grey, hue is undefined, and hue
        // and saturation are both set to 0.
        if (max - min < 1e-6) { h = 0; s = 0; return; }
        var d = max - min;
        s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
        // The dominant channel picks a 120° sector; in the red case adding 6 when g < b wraps
        // negatives, e.g. magenta (1,0,1) gives (-1+6)*60 = 300.
        if (max == r) h = ((g - b) / d + (g < b ? 6 : 0)) * 60;
        else if (max == g) h = ((b - r) / d + 2) * 60;
        else h = ((r - g) / d + 4) * 60;
    }

    private static Color HslToRgb(double h, double s, double l, byte a)
    {
        // Closed-form HSL conversion with offsets 0, 8 and 4 for red, green and blue: k places the
        // hue on a 12-step wheel, e.g. h 0, s 1, l 0.5 gives red 1 and green 0.
        double Channel(double n)
        {
            double k = (n + h / 30.0) % 12.0;
            return l - s * Math.Min(l, 1 - l) * Math.Max(-1, Math.Min(k - 3, Math.Min(9 - k, 1)));
        }
        return Color.FromArgb(a,
            (byte)Math.Round(Channel(0) * 255),
            (byte)Math.Round(Channel(8) * 255),
            (byte)Math.Round(Channel(4) * 255));
    }

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>线性插值两个色（t=0→a，t=1→b）。</summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (byte)Math.Round(a.A + (b.A - a.A) * t),
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>把色值按比例压暗（统一用于 hero / 渐变端点）。</summary>
    private static Color Darken(Color c, double t) => Color.FromArgb(c.A,
        (byte)Math.Round(c.R * (1 - t)),
        (byte)Math.Round(c.G * (1 - t)),
        (byte)Math.Round(c.B * (1 - t)));

    /// <summary>
    /// Freezing makes the brush read-only, so the resource dictionary can share it and any thread
    /// can use it.
    /// </summary>
    private static SolidColorBrush BrushOf(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static LinearGradientBrush GradientOf(params (Color c, double off)[] stops)
    {
        // The gradient runs diagonally from top-left to bottom-right, and its stops are added in
        // the order given.
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        foreach (var (c, off) in stops) g.GradientStops.Add(new GradientStop(c, off));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Mode "dark" forces dark and "light" forces light; any other value follows Ui.IsLightTheme().
    /// </summary>
    private static bool IsLight => App.Settings.ThemeMode != "dark"
        && (App.Settings.ThemeMode == "light" || Ui.IsLightTheme());

    private static ResourceDictionary ActivePalette()
    {
        // Locking on the type object serialises loading, so concurrent callers end up sharing one
        // cached dictionary per mode.
        lock (typeof(ThemeService))
        {
            var light = IsLight;
            var cachedDict = light ? _lightPalette : _darkPalette;
            if (cachedDict != null)
                return cachedDict;

            // Setting Source loads the Light or Dark XAML from the packaged application resources;
            // a missing or broken file throws, and Apply's catch absorbs it.
            var loaded = new ResourceDictionary()
            {
                Source = new Uri(light
                    ? "pack://application:,,,/Themes/Light.xaml"
                    : "pack://application:,,,/Themes/Dark.xaml", UriKind.Absolute),
            };
            if (light) _lightPalette = loaded; else _darkPalette = loaded;
            return loaded;
        }
    }

    public static void Apply()
    {
        try
        {
            var s = App.Settings;
            // The adjusted colour is not stored back, so AccentColor stays the base it is made from.
            var hex = EffectiveAccentHex();

            Ui.ApplyAccent(hex);

            var res = Application.Current.Resources;
            var palette = ActivePalette();
            var accent = (Color)ColorConverter.ConvertFromString(hex);
            bool light = IsLight;

            // 背景图时页面区 / 侧栏半透出来。
            bool hasBg = MainWindow.Instance?.HasBackgroundImage ?? false;
            // Without a background image both alphas are 1.0; with one, the page is more
            // transparent than the sidebar, e.g. light page 0.72 gives alpha round(255*0.72) =
            // 184.
            var pageAlpha = hasBg ? (light ? 0.72 : 0.62) : 1.0;
            var sideAlpha = hasBg ? (light ? 0.88 : 0.80) : 1.0;

            // Both helpers mix a palette colour toward the accent by t, then replace its alpha
            // with the page or sidebar opacity.
            Color PageTint(Color baseC, double t) => WithAlpha(Mix(baseC, accent, t), (byte)Math.Round(0xFF * pageAlpha));
            Color SideTint(Color baseC, double t) => WithAlpha(Mix(baseC, accent, t), (byte)Math.Round(0xFF * sideAlpha));

            // 页面 / 侧栏仅从各自中性底色轻轻染 accent。
            var pageStops = ((LinearGradientBrush)palette["PageBgBrush"]).GradientStops;
            // The palette's PageBgBrush needs at least three gradient stops and its SidebarBrush
            // at least one; otherwise the cast or index throws before any key below is removed.
            var sideStops = ((LinearGradientBrush)palette["SidebarBrush"]).GradientStops;

            res.Remove("PageBgBrush"); res.Remove("SidebarBrush");
            res.Remove("HeroBrush"); res.Remove("HeroGlowBrush");
            res.Remove("BannerBrush"); res.Remove("LogoBrush");

            // Vertical gradient (90°) with palette stops 0 and 2 at the ends and stop 1 inserted
            // at offset 0.32; tints of 0.5% and 0.3% keep it almost neutral.
            var pageBrush = new LinearGradientBrush(
                PageTint(pageStops[0].Color, 0.005),
                PageTint(pageStops[2].Color, 0.003),
                90);
            pageBrush.GradientStops.Add(new GradientStop(PageTint(pageStops[1].Color, 0.003), 0.32));
            pageBrush.Freeze();
            res["PageBgBrush"]   = pageBrush;
            // A t of 0 keeps the first sidebar palette colour unchanged except for its alpha, as a
            // solid brush.
            res["SidebarBrush"]  = BrushOf(SideTint(sideStops[0].Color, 0.000));

            // hero：从中性底色染一丝 accent，再向深一点建立层次。
            Color heroLite = light ? Color.FromRgb(0xF7, 0xF9, 0xFD) : Color.FromRgb(0x12, 0x14, 0x1A);
            // Each hero stop mixes a fixed near-white or near-black base toward a darkened accent
            // by 22%, 32% and 42%; dark mode darkens the accent far more, e.g. 66% at the start.
            var heroStart  = WithAlpha(Mix(heroLite, Darken(accent, light ? 0.10 : 0.66), 0.22), 0xFF);
            var heroMid    = WithAlpha(Mix(heroLite, Darken(accent, light ? 0.16 : 0.55), 0.32), 0xFF);
            var heroEnd    = WithAlpha(Mix(heroLite, Darken(accent, light ? 0.22 : 0.42), 0.42), 0xFF);
            res["HeroBrush"]     = GradientOf([(heroStart, 0.0), (heroMid, 0.55), (heroEnd, 1.0)]);
            // The glow fades from a faint accent (alpha 0x22 in light, 0x3D in dark) to fully
            // transparent.
            res["HeroGlowBrush"] = GradientOf([(WithAlpha(accent, light ? (byte)0x22 : (byte)0x3D), 0.0),
                                               (WithAlpha(accent, 0x00),                          1.0)]);

            // Banner 仅浅色模式走独立色板，其余沿用 HeroBrush。
            Color stop = Color.FromRgb(0xF4, 0xF7, 0xFC);
            // Dark mode reuses the HeroBrush instance assigned just above.
            res["BannerBrush"] = light
                ? GradientOf([(WithAlpha(Mix(stop, accent, 0.04), 0xFF), 0.0),
                              (WithAlpha(Mix(stop, accent, 0.10), 0xFF), 0.55),
                              (WithAlpha(Mix(stop, accent, 0.16), 0xFF), 1.0)])
                : res["HeroBrush"];

            res["LogoBrush"] = new SolidColorBrush(accent);

            // Runs last, after every resource key is set, and passes the accent and the background
            // flag.
            MainWindow.Instance?.ApplyBackgroundChrome(accent, hasBg);
        }
        catch { /* 主题切换容错，绝不影响启动 */ }
    }
}
