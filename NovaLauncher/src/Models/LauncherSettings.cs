/*
 * Holds the launcher's saved preferences in LauncherSettings, per-instance data in InstanceInfo,
 * and the classes that System.Text.Json fills from version manifests and version JSON.
 * LauncherSettings is plain get/set state whose defaults come from initializers. Its UiChanged
 * event is kept out of JSON and fires only when a caller invokes NotifyChanged after editing
 * visual fields. InstanceInfo works out its isolation flag from the shared App.Settings each time
 * the flag is read. Launch arguments can appear either as bare strings or as objects with rules,
 * and they pass through ArgValueConverter in both directions.
 */
using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace NovaLauncher.Models
{
    // ─── Launcher Settings ───
    public class LauncherSettings
    {
        // ─── 视觉首选项（跨重启持久化）───
        public double HueShift { get; set; } = 0;      // 内容区颜色相位位移
        public double LightLevel { get; set; } = 0;     // 内容区亮度增减
        public double SatLevel { get; set; } = 100;     // 全局饱和度 0~200（设置页）
        public double AcrylicOpacity { get; set; } = 0.72;
        public double ContentOpacity { get; set; } = 1.0;
        /// <summary>后台图片粗糙/模糊强度（0 = 清晰）。</summary>
        public double BackgroundBlur { get; set; } = 0;
        /// <summary>开启后，后台会以鲜艳/饱和的滤镜渲染。</summary>
        public bool BackgroundColorful { get; set; } = false;
        /// <summary>“访问”中的娱乐/彩蛋功能；默认关闭，不影响主启动链路。</summary>
        public bool EasterEggs { get; set; } = false;

        /// <summary>
        /// An empty string is the default, so a GamePath with no value can't be told apart from one
        /// that was never set.
        /// </summary>
        public string GamePath { get; set; } = "";
        public List<GameFolderEntry> GameFolders { get; set; } = new();
        /// <summary>
        /// The value is a free string and is not checked against the three listed values here.
        /// </summary>
        public string ThemeMode { get; set; } = "light";          // light | dark | system
        public string AccentColor { get; set; } = "#1370F3";
        /// <summary>控件渲染风格：nova = Fluent / fcl = Minecraft 块状（兜底体验，未完全实装）/
        /// hmcl = HMCL 紧凑工业风</summary>
        public string ThemeStyle { get; set; } = "nova";
        public bool UseMirror { get; set; } = true;               // 默认使用 BMCLAPI 镜像
        public int MaxMemory { get; set; } = 4096;                // 4G
        public int MinMemory { get; set; } = 512;
        public string JavaPath { get; set; } = "";
        public List<JavaVersionEntry> Javas { get; set; } = new();
        /// <summary>手动登记的 Java 扫描目录（含嵌套，如 C:\Program Files 下各厂商目录）。</summary>
        public List<string> PortableJavaDirs { get; set; } = new();
        // 微软登录的 Azure Application (client) ID，留空则用官方公开 ID。
        public string MsClientId { get; set; } = "";
        public string LastInstanceId { get; set; } = "";
        public bool SidebarCollapsed { get; set; } = false;
        /// <summary>储存版本号，用于静默升级时识别是否需要重建默认实例。</summary>
        public int SettingsVersion { get; set; } = 0;
        /// <summary>
        /// These two have no initializer, so they start at the int default of 0.
        /// </summary>
        public int GameWidth { get; set; }
        public int GameHeight { get; set; }
        public bool FullScreen { get; set; } = false;
        public string BackgroundPath { get; set; } = "";          // 启动器背景图片路径
        public string LogoPath { get; set; } = "";                 // 启动器标志图片路径
        public string SidebarMode { get; set; } = "auto";          // auto | light | dark
        public double BackgroundOpacity { get; set; } = 0.32;      // 背景图的模板遮罩强度
        public bool EnableAnimations { get; set; } = true;        // 启动器进入/路由过渡标记
        public bool LateNightReminder { get; set; } = true;      // 深夜健康提示开关
        /// <summary>
        /// Both late-night fields are kept as strings and start empty. Their format is left to the
        /// code that writes them.
        /// </summary>
        public string LateNightDismissedNight { get; set; } = "";
        public string LateNightSnoozeUntil { get; set; } = "";   // 本轮稍后提醒截止时间
        public bool TouchLeftHanded { get; set; } = false;         // 左右手习惯（镜像触控布局）
        /// <summary>是否已在全局设置中明确选择过游戏引擎。</summary>
        public bool EngineChosen { get; set; } = false;
        /// <summary>已关闭 FCL 切横屏提示或已迁移到横屏模式。</summary>
        public bool HorizonHintDismissed { get; set; } = false;
        public string CountryHint { get; set; } = "cn";
        public string Language { get; set; } = "zh-CN";
        
        // 是否开启多启动器实例
        public bool AllowMultiInstance { get; set; } = false;

        // ─── 游戏窗口位置 ───
        public double WindowWidth { get; set; }
        public double WindowHeight { get; set; }
        public double WindowLeft { get; set; }
        public double WindowTop { get; set; }
        public bool WindowMaximized { get; set; } = false;

        // ─── 实验性模式 ───
        public bool ExperimentalFeatures { get; set; } = false;
        public bool DebugLogging { get; set; } = false;
        public bool PreviewRenderPipeline { get; set; } = false;
        public bool ExperimentalAI { get; set; } = false;
        public bool ExperimentalModAutoUpdate { get; set; } = false;
        public string LauncherName { get; set; } = "Nova 启动器";

        // ─── AI 可接管视角：工具开关 ───
        public bool AiAgentTools { get; set; } = true;

        /// <summary>AI 功能所用的模型，留空则用默认预设。</summary>
        public string AiModel { get; set; } = "";

        // ─── 触屏控制 ───
        public string TouchPreset { get; set; } = "fcl";           // custom | fcl | minimal | pojav | tlauncher
        public double TouchJoystickSize { get; set; } = 132;
        public double TouchButtonSize { get; set; } = 54;
        public double TouchOpacity { get; set; } = 0.72;
        public double TouchSensitivity { get; set; } = 1.0;
        public bool TouchVibration { get; set; } = true;
        /// <summary>触屏自动疾跑。</summary>
        public bool TouchAutoSprint { get; set; } = true;

        /// <summary>新建实例默认是否版本隔离。</summary>
        public bool IsolateDefault { get; set; } = true;
        /// <summary>锁定简体中文语言。</summary>
        public bool ForceChinese { get; set; } = true;

        /// <summary>快速启动（FCL 式）：不每次下载/镜像校验/解压/打补丁/装加载器等，只要本机文件齐就启动。
        /// 关闭后恢复原先的完整流程（含完整性校验与补丁）。默认开启 —— 装好之后每次直接进游戏。</summary>
        public bool FastLaunch { get; set; } = true;

        /// <summary>原版游戏的引擎/构建变体。
        /// <para>• <c>vanilla</c> —— 原版 Minecraft（不提供任何加载器）；</para>
        /// <para>• <c>fabric</c> —— Fabric 引擎。</para></summary>
        public string GameEngine { get; set; } = "vanilla";

        /// <summary>最近从「游戏引擎」页下载的加载器版本 ID。</summary>
        public string RustEngineId { get; set; } = "";

        /// <summary>多开实例的最大同时在线数（≥1）。</summary>
        public int MaxConcurrentInstances { get; set; } = 3;

        /// <summary>游戏内嵌的「MC 客户端服务器列表」里已保存的服务器。</summary>
        public List<SavedServer> Servers { get; set; } = new();
        /// <summary>服务器列表排序方式："default" / "name" / "address"。</summary>
        public string ServerSort { get; set; } = "default";

        /// <summary>Fired whenever any visual preference changes.</summary>
        [field: JsonIgnore]
        public event Action? UiChanged;
        /// <summary>Call after changing visual preferences (theme, blur, hue...)</summary>
        public void NotifyChanged() => UiChanged?.Invoke();
    }

    /// <summary>
    /// Per-instance record. Empty strings and zeros in several fields mean the global
    /// LauncherSettings value applies.
    /// </summary>
    public class InstanceInfo
    {
        public string Id { get; set; } = "";
        public string Path { get; set; } = "";
        public string VersionJsonPath { get; set; } = "";
        public string GameVersion { get; set; } = "";
        public string LoaderName { get; set; } = "";
        public string LoaderVersion { get; set; } = "";
        public string Icon { get; set; } = "";
        /// <summary>
        /// DateTime.Now is evaluated when the object is constructed. On deserialization, the JSON
        /// value overwrites it only if the key is present.
        /// </summary>
        public DateTime CreatedTime { get; set; } = DateTime.Now;
        public string DisplayName { get; set; } = "";
        public string IsolatedOverride { get; set; } = "";
        /// <summary>
        /// Starts at DateTime.MinValue until a play time is stored.
        /// </summary>
        public DateTime LastPlayed { get; set; } = DateTime.MinValue;
        public long TimePlayed { get; set; } = 0; // 累计在线时长 (秒)
        
        public int MaxMemory { get; set; } = 0; // 0 = 继承全局
        public int MinMemory { get; set; } = 0; // 0 = 继承全局
        /// <summary>为空 = 继承全局设置，“__auto__” = 由版本自动选择。</summary>
        public string JavaPath { get; set; } = "";
        public string JvmArgs { get; set; } = "";
        /// <summary>启动时附加给游戏进程的参数。</summary>
        public string GameArgs { get; set; } = "";

        /// <summary>
        /// Only the exact lowercase strings "true" and "false" count as an override. Any other
        /// value, including "", "True" or "1", falls back to the global IsolateDefault. If
        /// App.Settings is null, the result is true.
        /// </summary>
        public bool Isolated {
            get {
                switch (IsolatedOverride) {
                    case "true":  return true;
                    case "false": return false;
                    default:      return App.Settings?.IsolateDefault ?? true;
                }
            }
        }
        /// <summary>
        /// With Icon "⛏" and Id "1.20.1", an empty DisplayName gives "⛏ 1.20.1", while DisplayName
        /// "Survival" gives "⛏ Survival  (1.20.1)" with two spaces before the parenthesis. An empty
        /// Icon leaves a leading space.
        /// </summary>
        public string DisplayLabel => string.IsNullOrEmpty(DisplayName) ? $"{Icon} {Id}" : $"{Icon} {DisplayName}  ({Id})";
        /// <summary>
        /// Takes the first character as-is and uppercases it, so "fabric" gives "F". A null, empty
        /// or all-whitespace LoaderName gives "M".
        /// </summary>
        public string LoaderInitial => string.IsNullOrWhiteSpace(LoaderName) ? "M" : LoaderName.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// A name and address pair stored in LauncherSettings.Servers.
    /// </summary>
    public class SavedServer
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
    }

    // ─── Data classes for version.json ───
    public class ManifestRoot
    {
        /// <summary>
        /// The JsonPropertyName attributes bind the lowercase JSON keys to these PascalCase
        /// properties, so the mapping doesn't depend on serializer naming options.
        /// </summary>
        [JsonPropertyName("latest")]
        public ManifestLatest? Latest { get; set; }
        [JsonPropertyName("versions")]
        public List<ManifestVersion>? Versions { get; set; }
    }

    /// <summary>
    /// Both fields default to "" when the manifest leaves out "latest" or one of its keys.
    /// </summary>
    public class ManifestLatest
    {
        [JsonPropertyName("release")]
        public string Release { get; set; } = "";
        [JsonPropertyName("snapshot")]
        public string Snapshot { get; set; } = "";
    }

    /// <summary>
    /// Most fields are nullable because a version JSON may leave them out. In particular, an entry
    /// with "inheritsFrom" may supply only part of the data.
    /// </summary>
    public class VersionInfo
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";
        [JsonPropertyName("inheritsFrom")]
        public string? InheritsFrom { get; set; }
        [JsonPropertyName("mainClass")]
        public string? MainClass { get; set; }
        [JsonPropertyName("minecraftArguments")]
        public string? MinecraftArguments { get; set; }
        [JsonPropertyName("assetIndex")]
        public AssetIndexInfo? AssetIndex { get; set; }
        [JsonPropertyName("assets")]
        public string? Assets { get; set; }
        [JsonPropertyName("libraries")]
        public List<LibraryInfo>? Libraries { get; set; }
        [JsonPropertyName("arguments")]
        public ArgumentsInfo? Arguments { get; set; }
        [JsonPropertyName("javaVersion")]
        public JavaVersionInfo? JavaVersion { get; set; }
        [JsonPropertyName("client")]
        public ClientMeta? Client { get; set; }
        [JsonPropertyName("downloads")]
        public DownloadsInfo? Downloads { get; set; }
        [JsonPropertyName("releaseTime")]
        public string? ReleaseTime { get; set; }
        [JsonPropertyName("time")]
        public string? Time { get; set; }
        /// <summary>
        /// Declared as object, so System.Text.Json keeps the "logging" value as an untyped
        /// JsonElement rather than a typed model.
        /// </summary>
        [JsonPropertyName("logging")]
        public object? Logging { get; set; }
        [JsonPropertyName("jar")]
        public string? Jar { get; set; }
    }

    /// <summary>
    /// Only the "client" download entry is mapped; other keys under "downloads" are ignored on
    /// read.
    /// </summary>
    public class DownloadsInfo
    {
        [JsonPropertyName("client")]
        public DownloadEntry? Client { get; set; }
    }
    /// <summary>
    /// Reuses every DownloadEntry field and adds the "totalSize" value, which stays 0 when absent.
    /// </summary>
    public class AssetIndexInfo : DownloadEntry
    {
        [JsonPropertyName("totalSize")]
        public long TotalSize { get; set; }
    }
    /// <summary>
    /// MajorVersion stays 0 when "majorVersion" is missing.
    /// </summary>
    public class JavaVersionInfo
    {
        [JsonPropertyName("component")]
        public string Component { get; set; } = "";
        [JsonPropertyName("majorVersion")]
        public int MajorVersion { get; set; }
    }
    /// <summary>
    /// Either list is null when its key is absent, which is different from an empty array.
    /// </summary>
    public class ArgumentsInfo
    {
        [JsonPropertyName("game")]
        public List<ArgValue>? Game { get; set; }
        [JsonPropertyName("jvm")]
        public List<ArgValue>? Jvm { get; set; }
    }

    /// <summary>
    /// Placing the converter on the type makes every ArgValue, including items inside the Game and
    /// Jvm lists, go through ArgValueConverter. This is how arrays that mix plain strings and rule
    /// objects can be read.
    /// </summary>
    [JsonConverter(typeof(ArgValueConverter))]
    public class ArgValue
    {
        [JsonPropertyName("value")]
        public string? Value { get; set; }
        [JsonPropertyName("rules")]
        public List<ArgRule>? Rules { get; set; }
        [JsonPropertyName("values")]
        public string[]? Values { get; set; }

        /// <summary>
        /// A non-empty Value wins over Values. For example, Value "" with Values ["a","b"] returns
        /// ["a","b"]. When both are unset, the result is an empty list, never null.
        /// </summary>
        public List<string> GetValues()
        {
            if (!string.IsNullOrEmpty(Value)) return new List<string> { Value };
            if (Values != null) return Values.ToList();
            return new List<string>();
        }
    }

    public class ArgValueConverter : JsonConverter<ArgValue>
    {
        /// <summary>
        /// Read accepts either a JSON string token or an object, which may hold "value", "values"
        /// and "rules".
        /// </summary>
        public override ArgValue Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            // A bare string becomes an ArgValue with Value set and no rules.
            if (reader.TokenType == System.Text.Json.JsonTokenType.String)
            {
                return new ArgValue { Value = reader.GetString() };
            }

            // ParseValue consumes the whole object and moves the reader past it. Clone detaches
            // the element from the document that the using declaration disposes.
            using var doc = System.Text.Json.JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement.Clone();
            var argValue = new ArgValue();

            // When "value" is present, its kind decides the result: a string sets Value, an array
            // sets Values, and anything else sets Value to the raw JSON text.
            if (root.TryGetProperty("value", out var valueProp))
            {
                if (valueProp.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    argValue.Value = valueProp.GetString();
                }
                else if (valueProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var list = new List<string>();
                    foreach (var item in valueProp.EnumerateArray())
                    {
                        // String items are unwrapped. Any other item keeps its raw JSON, so the
                        // number 5 becomes "5" and null becomes "null".
                        list.Add(item.ValueKind == System.Text.Json.JsonValueKind.String ? item.GetString() ?? "" : item.GetRawText());
                    }
                    argValue.Values = list.ToArray();
                }
                else
                {
                    // Covers numbers, booleans and JSON null. For example, true becomes "true" and
                    // null becomes "null".
                    argValue.Value = valueProp.GetRawText();
                }
            }
            else if (root.TryGetProperty("values", out var valuesProp) && valuesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // Reached only when the object has no "value" key. If "values" exists but is not
                // an array, both Value and Values stay null.
                var list = new List<string>();
                foreach (var item in valuesProp.EnumerateArray())
                {
                    list.Add(item.ValueKind == System.Text.Json.JsonValueKind.String ? item.GetString() ?? "" : item.GetRawText());
                }
                argValue.Values = list.ToArray();
            }

            // Rules are read whichever branch filled the values, and they use the caller's options
            // so the ArgRule attributes still apply.
            if (root.TryGetProperty("rules", out var rulesProp) && rulesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                argValue.Rules = System.Text.Json.JsonSerializer.Deserialize<List<ArgRule>>(rulesProp.GetRawText(), options);
            }

            return argValue;
        }

        /// <summary>
        /// When Value is non-null, including "", only that bare string is written, and Rules and
        /// Values are not emitted.
        /// </summary>
        public override void Write(System.Text.Json.Utf8JsonWriter writer, ArgValue value, System.Text.Json.JsonSerializerOptions options)
        {
            if (value.Value != null)
            {
                writer.WriteStringValue(value.Value);
            }
            else
            {
                // Otherwise an object is written under the key "values", which Read accepts
                // through its "values" branch. Null members are left out, so an empty ArgValue is
                // written as {}.
                writer.WriteStartObject();
                if (value.Values != null)
                {
                    writer.WritePropertyName("values");
                    System.Text.Json.JsonSerializer.Serialize(writer, value.Values, options);
                }
                if (value.Rules != null)
                {
                    writer.WritePropertyName("rules");
                    System.Text.Json.JsonSerializer.Serialize(writer, value.Rules, options);
                }
                writer.WriteEndObject();
            }
        }
    }

    /// <summary>
    /// Action holds the rule's "action" text as-is. Os and Features stay null when their keys are
    /// absent.
    /// </summary>
    public class ArgRule
    {
        [JsonPropertyName("action")]
        public string Action { get; set; } = "";
        [JsonPropertyName("os")]
        public ArgRuleOs? Os { get; set; }
        [JsonPropertyName("features")]
        public Dictionary<string, bool>? Features { get; set; }
    }

    /// <summary>
    /// Classifiers maps each key under "classifiers" to its own download entry, next to the single
    /// "artifact" entry.
    /// </summary>
    public class LibraryDownloads
    {
        [JsonPropertyName("artifact")]
        public DownloadEntry? Artifact { get; set; }
        [JsonPropertyName("classifiers")]
        public Dictionary<string, DownloadEntry>? Classifiers { get; set; }
    }

    /// <summary>
    /// Objects is keyed by the property names under "objects", and it is null if that key is
    /// missing.
    /// </summary>
    public class AssetIndexContent
    {
        [JsonPropertyName("objects")]
        public Dictionary<string, AssetObject>? Objects { get; set; }
    }

    // ─── Java detection ───
    public class JavaVersionEntry
    {
        public int Major { get; set; }
        public string Name { get; set; } = "";
        public string JavaPath { get; set; } = "";
        /// <summary>
        /// With Major 17 and Name "jdk-17", this yields "Java 17  ·  jdk-17", with two spaces
        /// around the dot.
        /// </summary>
        public string Display => $"Java {Major}  ·  {Name}";
    }
}
