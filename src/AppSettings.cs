/*
 * Holds the application's user settings as static properties, each with a built-in default, and
 * persists them to one XML file next to the executable. Load replaces the defaults with whatever
 * the file holds, element by element, and Save writes every property back in one document. Both
 * methods swallow all exceptions, so an unreadable or unwritable file leaves the program running
 * on its current values. Bookmarks are kept as named categories of folder paths. The category and
 * bookmark counts are capped on load by limits read from MainForm. TransferResult is a small
 * counter object for file copy and move results.
 */
using System.Xml.Linq;
using SkiaSharp;

namespace LorraVex;

/// <summary>
/// A named group of bookmarked folder paths; Load drops empty path strings, so Paths holds only
/// non-empty entries.
/// </summary>
public class BookmarkCategory
{
    public string Name { get; set; } = "未分類";
    public List<string> Paths { get; set; } = new();
}

/// <summary>
/// A user-configured program; Load keeps an entry only when its Path is non-empty, and Save writes
/// only Name and Path.
/// </summary>
public class ExternalProgram
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    /// <summary>
    /// Read-only alias of Path, so both always return the same string.
    /// </summary>
    public string Executable => Path;
    public string Arguments { get; set; } = "%F";
}

/// <summary>表示モードごとの左ペイン幅など保存対象。</summary>
public class LayoutPreset
{
    /// <summary>
    /// False on a preset built from defaults, including one LoadPreset creates when its XML element
    /// is missing; true only when the stored file says so.
    /// </summary>
    public bool IsSet { get; set; }
    public int LeftPaneWidth { get; set; } = 260;
    public int BookmarkSplitHeight { get; set; } = 200;
    public int ThumbnailSize { get; set; } = 160;
    public float FontSize { get; set; } = 9f;
}

/// <summary>
/// Shared by the whole program through static properties, so any change made elsewhere is what Save
/// writes.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Resolved once from the executable's location, so the settings file and default cache folder
    /// sit beside the program.
    /// </summary>
    public static readonly string AppDir = Path.GetDirectoryName(Application.ExecutablePath);
    /// <summary>
    /// The single file that both Load and Save use.
    /// </summary>
    public static readonly string SettingsPath = Path.Combine(AppDir, "mib_settings.xml");

    // --- キャッシュフォルダ ---
    public static bool CacheDirUseDefault  { get; set; } = true;
    public static string CacheDirCustom    { get; set; } = "";
    /// <summary>
    /// The custom folder wins only when the default is switched off and a custom path was entered;
    /// an empty custom path falls back to the "cache" folder under AppDir even if
    /// CacheDirUseDefault is false.
    /// </summary>
    public static string CacheDir => (!CacheDirUseDefault && !string.IsNullOrEmpty(CacheDirCustom))
        ? CacheDirCustom
        : Path.Combine(AppDir, "cache");

    // --- ブックマーク（カテゴリ付き） ---
    public static List<BookmarkCategory> BookmarkCategories { get; set; } = new() { new BookmarkCategory { Name = "未分類" } };

    // --- ブックマーク展開状態 ---
    public static List<string> BookmarkExpandedCategories { get; set; } = new();

    /// <summary>後方互換用。先頭カテゴリのパスリストを返す。</summary>
    public static List<string> Bookmarks =>
        BookmarkCategories.Count > 0 ? BookmarkCategories[0].Paths : new List<string>();

    // --- ウィンドウ位置 ---
    public static Point WindowLocation  { get; set; } = new Point(100, 100);
    /// <summary>
    /// Load overwrites these values only when the matching XML element exists; a missing X/Y or W/H
    /// child falls back to the same numbers as these defaults.
    /// </summary>
    public static Size  WindowSize      { get; set; } = new Size(1400, 900);
    public static bool  WindowMaximized { get; set; } = false;

    // --- ヘルプウィンドウ位置・サイズ ---
    public static Point HelpWindowLocation { get; set; } = new Point(200, 200);
    public static Size  HelpWindowSize     { get; set; } = new Size(520, 520);

    // --- スプリット位置 ---
    public static int   LeftPaneWidth      { get; set; } = 260;   // 左右スプリット
    public static int   BookmarkSplitHeight{ get; set; } = 200;   // ブックマーク上下スプリット

    // --- 表示 ---
    public static int   ThumbnailSize      { get; set; } = 160;
    public static bool  ShowFileName       { get; set; } = true;
    public static bool  ShowExtension      { get; set; }  = true;
    public static float FontSize           { get; set; } = 9f;
    public static float FileNameFontSize   { get; set; } = 7.5f;

    /// <summary>
    /// Kept separate from the editable colours so ParseColor has a fallback and the colours can be
    /// reset.
    /// </summary>
    public static readonly Color DefaultNameColorFolder   = Color.FromArgb(120, 175, 255);
    public static readonly Color DefaultNameColorShortcut = Color.FromArgb(235, 205,  90);
    public static readonly Color DefaultNameColorZip      = Color.FromArgb(255, 120, 110);
    public static readonly Color DefaultNameColorFile     = Color.FromArgb(200, 200, 200);

    /// <summary>
    /// Saved as "#RRGGBB" by ToHex and read back by ParseColor, so alpha is not stored.
    /// </summary>
    public static Color NameColorFolder   { get; set; } = DefaultNameColorFolder;
    public static Color NameColorShortcut { get; set; } = DefaultNameColorShortcut;
    public static Color NameColorZip      { get; set; } = DefaultNameColorZip;
    public static Color NameColorFile     { get; set; } = DefaultNameColorFile;

    // --- 変換 ---
    public static int  ConvertJpgQuality    { get; set; } = 80;
    public static int  ConvertWebpQuality   { get; set; } = 80;
    public static bool ConvertDeleteOriginal { get; set; } = false;

    // --- 起動 ---
    public static bool CheckUpdateOnStartup       { get; set; } = false;
    public static bool PreloadAllThumbnails       { get; set; } = false;
    public static bool ClearOrphanedCacheOnStartup { get; set; } = false;

    // --- 確認 ---
    public static bool   ConfirmBeforeDelete       { get; set; } = true;
    public static bool   ConfirmBeforeOverwrite    { get; set; } = true;
    public static bool   ZipExtractPrefixZipName   { get; set; } = false;

    // --- 表示フィルター ---
    public static bool   ShowHiddenFiles   { get; set; } = false;
    public static string HiddenExtensions  { get; set; } = "";
    public static bool   ShowFolders       { get; set; } = true;
    public static bool   ShowShortcuts     { get; set; } = true;
    public static bool   ShowVideos        { get; set; } = true;
    public static bool   ShowImages        { get; set; } = true;

    // --- ビューアのスプレッド ---
    public static int  ViewerSpreadMode    { get; set; } = -1;
    public static bool ViewerRightToLeft   { get; set; } = false;

    /// <summary>
    /// Saved by enum name; Load keeps the current value when the stored name does not parse.
    /// </summary>
    public static SortMode           SortMode        { get; set; } = SortMode.NameAsc;
    public static StartupFolderMode  StartupMode     { get; set; } = StartupFolderMode.LastFolder;
    public static string             FixedFolder     { get; set; } = "";
    public static string             LastFolder      { get; set; } = "";
    /// <summary>
    /// Most recent first; AddFolderHistory keeps it free of duplicates and capped at HistoryMax.
    /// </summary>
    public static List<string>       FolderHistory   { get; set; } = new();
    /// <summary>
    /// Upper bound on FolderHistory length, enforced only in AddFolderHistory.
    /// </summary>
    private const int HistoryMax = 30;

    /// <summary>4K / FHD 表示モードごとのレイアウト。</summary>
    public static LayoutPreset Preset4K  { get; set; } = new();
    /// <summary>
    /// Each preset is rebuilt by LoadPreset, so a missing element resets it to defaults with IsSet
    /// false.
    /// </summary>
    public static LayoutPreset PresetFHD { get; set; } = new();

    // --- 外部プログラム ---
    public static List<ExternalProgram> ExternalPrograms { get; set; } = new();

    // ===================================================================

    public static void AddFolderHistory(string folder)
    {
        // Null or empty folders are ignored, and LastFolder is left unchanged.
        if (string.IsNullOrEmpty(folder)) return;
        // Removing first moves an existing entry to the front instead of duplicating it. For
        // example, [A, B, C] plus B becomes [B, A, C].
        FolderHistory.Remove(folder);
        FolderHistory.Insert(0, folder);
        // Trims from the end, dropping the oldest entries. A 31st entry removes index 30, leaving
        // 30.
        if (FolderHistory.Count > HistoryMax) FolderHistory.RemoveRange(HistoryMax, FolderHistory.Count - HistoryMax);
        // Every recorded visit also becomes the folder Save writes as LastFolder.
        LastFolder = folder;
    }

    /// <summary>
    /// Applies the settings file on top of the current values. If any step throws, loading stops
    /// there, and later settings keep whatever values they had.
    /// </summary>
    public static void Load()
    {
        try
        {
            // With no file yet, all properties keep their defaults.
            if (!File.Exists(SettingsPath)) return;
            var x = XDocument.Load(SettingsPath).Root;
            if (x is null) return;

            // The explicit XElement casts to nullable types return null for a missing element, so
            // the "??" value applies. Text that is present but malformed throws, and the outer
            // catch ends the load.
            WindowMaximized     = (bool?)x.Element("WindowMaximized") ?? false;
            LeftPaneWidth       = (int?)x.Element("LeftPaneWidth") ?? 260;
            ThumbnailSize       = (int?)x.Element("ThumbnailSize") ?? 160;
            ShowFileName        = (bool?)x.Element("ShowFileName") ?? true;
            ShowExtension       = (bool?)x.Element("ShowExtension") ?? true;
            ShowHiddenFiles     = (bool?)x.Element("ShowHiddenFiles") ?? false;
            ShowFolders         = (bool?)x.Element("ShowFolders") ?? true;
            ShowShortcuts       = (bool?)x.Element("ShowShortcuts") ?? true;
            ShowVideos          = (bool?)x.Element("ShowVideos") ?? true;
            // Floats are parsed with the invariant culture to match Save's ToString, so "7.5"
            // reads correctly on locales that use a comma. A value that does not parse keeps the
            // previous size.
            ShowImages          = (bool?)x.Element("ShowImages") ?? true;
            { var fs = x.Element("FontSize"); if (fs is not null && float.TryParse((string?)fs, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fv)) FontSize = fv; }
            { var fs = x.Element("FileNameFontSize"); if (fs is not null && float.TryParse((string?)fs, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var fv)) FileNameFontSize = fv; }
            // Any value that is not exactly six hex digits after trimming and dropping a leading
            // '#' yields the default colour.
            NameColorFolder   = ParseColor((string?)x.Element("NameColorFolder"),   DefaultNameColorFolder);
            NameColorShortcut = ParseColor((string?)x.Element("NameColorShortcut"), DefaultNameColorShortcut);
            NameColorZip      = ParseColor((string?)x.Element("NameColorZip"),      DefaultNameColorZip);
            NameColorFile     = ParseColor((string?)x.Element("NameColorFile"),     DefaultNameColorFile);
            ConvertJpgQuality    = (int?)x.Element("ConvertJpgQuality") ?? 80;
            ConvertWebpQuality   = (int?)x.Element("ConvertWebpQuality") ?? 80;
            ConvertDeleteOriginal= (bool?)x.Element("ConvertDeleteOriginal") ?? false;
            CheckUpdateOnStartup       = (bool?)x.Element("CheckUpdateOnStartup") ?? false;
            PreloadAllThumbnails       = (bool?)x.Element("PreloadAllThumbnails") ?? false;
            ClearOrphanedCacheOnStartup = (bool?)x.Element("ClearOrphanedCacheOnStartup") ?? false;
            ConfirmBeforeDelete  = (bool?)x.Element("ConfirmBeforeDelete") ?? true;
            ConfirmBeforeOverwrite= (bool?)x.Element("ConfirmBeforeOverwrite") ?? true;
            ZipExtractPrefixZipName = (bool?)x.Element("ZipExtractPrefixZipName") ?? false;
            HiddenExtensions    = (string?)x.Element("HiddenExtensions") ?? "";
            CacheDirUseDefault  = (bool?)x.Element("CacheDirUseDefault") ?? true;
            CacheDirCustom      = (string?)x.Element("CacheDirCustom") ?? "";
            LastFolder          = (string?)x.Element("LastFolder") ?? "";
            FixedFolder         = (string?)x.Element("FixedFolder") ?? "";
            BookmarkSplitHeight = (int?)x.Element("BookmarkSplitHeight") ?? 200;

            // A missing element gives a null string, which TryParse rejects, leaving the current
            // mode.
            if (Enum.TryParse<SortMode>((string?)x.Element("SortMode"), out var sm)) SortMode = sm;
            if (Enum.TryParse<StartupFolderMode>((string?)x.Element("StartupMode"), out var su)) StartupMode = su;

            { var vs = x.Element("ViewerSpreadMode"); if (vs is not null && int.TryParse((string?)vs, out var spread)) ViewerSpreadMode = spread; }
            // A missing spread element keeps the current ViewerSpreadMode; the default of -1 is
            // never written by Load.
            ViewerRightToLeft = (bool?)x.Element("ViewerRightToLeft") ?? false;

            { var w = x.Element("WindowLocation"); if (w is not null) WindowLocation = new Point((int?)w.Element("X") ?? 100, (int?)w.Element("Y") ?? 100); }
            { var w = x.Element("WindowSize");     if (w is not null) WindowSize     = new Size((int?)w.Element("W") ?? 1400, (int?)w.Element("H") ?? 900); }
            { var h = x.Element("HelpWindowLocation"); if (h is not null) HelpWindowLocation = new Point((int?)h.Element("X") ?? 200, (int?)h.Element("Y") ?? 200); }
            { var h = x.Element("HelpWindowSize");     if (h is not null) HelpWindowSize     = new Size((int?)h.Element("W") ?? 520, (int?)h.Element("H") ?? 520); }

            // Cleared first so a reload does not append to programs from an earlier load.
            ExternalPrograms.Clear();
            var ep = x.Element("ExternalPrograms");
            if (ep is not null)
                foreach (var p in ep.Elements("Program"))
                {
                    var name = (string?)p.Element("Name") ?? "";
                    var path = (string?)p.Element("Path") ?? "";
                    // Entries without a path are dropped; a missing Name becomes an empty string.
                    if (!string.IsNullOrEmpty(path)) ExternalPrograms.Add(new ExternalProgram { Name = name, Path = path });
                }

            // ブックマーク: 新形式（カテゴリ付き）を優先、旧形式（フラット）で後方互換
            BookmarkCategories.Clear();
            // The categorized format is used whenever its element exists, even when it holds no
            // categories; only when it is absent is the flat "Bookmarks" list read.
            var bcs = x.Element("BookmarkCategories");
            if (bcs is not null)
            {
                foreach (var bc in bcs.Elements("Category"))
                {
                    // A Category without a name attribute gets the default category name.
                    // Categories are added even when they have no folders.
                    var cat = new BookmarkCategory { Name = (string?)bc.Attribute("name") ?? "未分類" };
                    foreach (var f in bc.Elements("Folder"))
                    {
                        var p = (string?)f;
                        if (!string.IsNullOrEmpty(p)) cat.Paths.Add(p);
                    }
                    BookmarkCategories.Add(cat);
                }
            }
            else
            {
                // 旧形式: Bookmarks/Folder を先頭カテゴリに移行
                var cat0 = new BookmarkCategory { Name = "未分類" };
                var b = x.Element("Bookmarks");
                if (b is not null)
                    foreach (var f in b.Elements("Folder"))
                    {
                        var p = (string?)f;
                        if (!string.IsNullOrEmpty(p)) cat0.Paths.Add(p);
                    }
                BookmarkCategories.Add(cat0);
            }
            // Guarantees at least one category, so Bookmarks and code that indexes category 0
            // always find one.
            if (BookmarkCategories.Count == 0)
                BookmarkCategories.Add(new BookmarkCategory { Name = "未分類" });
            // 体験版: ファイルにあっても上限を超えるカテゴリ・ブックマークは（ファイルの順で後ろから）読まない
            if (BookmarkCategories.Count > MainForm.TrialMaxCategories)
                BookmarkCategories.RemoveRange(MainForm.TrialMaxCategories, BookmarkCategories.Count - MainForm.TrialMaxCategories);
            // room is one budget of bookmarks shared across categories in file order. With a limit
            // of 12 and categories of 5 and 10 paths, the first keeps 5, room drops to 7, the
            // second is cut to 7, and any later category is emptied.
            int room = MainForm.TrialMaxBookmarks;
            foreach (var bc in BookmarkCategories)
            {
                // After trimming, a category never holds more than room, so room never goes
                // negative.
                if (bc.Paths.Count > room) bc.Paths.RemoveRange(room, bc.Paths.Count - room);
                room -= bc.Paths.Count;
            }

            // ブックマーク展開状態
            BookmarkExpandedCategories.Clear();
            var bec = x.Element("BookmarkExpandedCategories");
            if (bec is not null)
                foreach (var e in bec.Elements("Category"))
                {
                    var n = (string?)e;
                    if (!string.IsNullOrEmpty(n)) BookmarkExpandedCategories.Add(n);
                }
            // When no expanded names are stored, every category starts expanded. Saving with all
            // categories collapsed therefore reopens them all on the next load.
            if (BookmarkExpandedCategories.Count == 0)
                foreach (var bc in BookmarkCategories) BookmarkExpandedCategories.Add(bc.Name);

            // History entries whose folder no longer exists on disk are skipped, so the list can
            // shrink between sessions.
            FolderHistory.Clear();
            var fh = x.Element("FolderHistory");
            if (fh is not null)
                foreach (var f in fh.Elements("Folder"))
                {
                    var p = (string?)f;
                    if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) FolderHistory.Add(p);
                }

            // Presets are read last. A failure earlier in Load leaves them at their previous
            // values.
            Preset4K  = LoadPreset(x.Element("Preset4K"));
            PresetFHD = LoadPreset(x.Element("PresetFHD"));
        }
        catch { }
    }

    /// <summary>
    /// Builds the whole document in memory before writing, so an exception while building leaves
    /// the existing file untouched. Write errors are swallowed too.
    /// </summary>
    public static void Save()
    {
        try
        {
            // Element names here must match the names Load reads; a renamed element is silently
            // ignored on load and falls back to its default.
            var root = new XElement("Settings",
                new XElement("WindowMaximized",      WindowMaximized),
                new XElement("WindowLocation", new XElement("X", WindowLocation.X), new XElement("Y", WindowLocation.Y)),
                new XElement("WindowSize",     new XElement("W", WindowSize.Width), new XElement("H", WindowSize.Height)),
                new XElement("HelpWindowLocation", new XElement("X", HelpWindowLocation.X), new XElement("Y", HelpWindowLocation.Y)),
                new XElement("HelpWindowSize",     new XElement("W", HelpWindowSize.Width), new XElement("H", HelpWindowSize.Height)),
                new XElement("LeftPaneWidth",        LeftPaneWidth),
                new XElement("BookmarkSplitHeight",  BookmarkSplitHeight),
                new XElement("ThumbnailSize",        ThumbnailSize),
                new XElement("ShowFileName",         ShowFileName),
                new XElement("ShowExtension",        ShowExtension),
                new XElement("FontSize",             FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("FileNameFontSize",     FileNameFontSize.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XElement("ShowHiddenFiles",      ShowHiddenFiles),
                new XElement("ShowFolders",          ShowFolders),
                new XElement("ShowShortcuts",        ShowShortcuts),
                new XElement("ShowVideos",           ShowVideos),
                new XElement("ShowImages",           ShowImages),
                new XElement("NameColorFolder",      ToHex(NameColorFolder)),
                new XElement("NameColorShortcut",    ToHex(NameColorShortcut)),
                new XElement("NameColorZip",         ToHex(NameColorZip)),
                new XElement("NameColorFile",        ToHex(NameColorFile)),
                new XElement("ConvertJpgQuality",    ConvertJpgQuality),
                new XElement("ConvertWebpQuality",   ConvertWebpQuality),
                new XElement("ConvertDeleteOriginal",ConvertDeleteOriginal),
                new XElement("CheckUpdateOnStartup",        CheckUpdateOnStartup),
                new XElement("PreloadAllThumbnails",         PreloadAllThumbnails),
                new XElement("ClearOrphanedCacheOnStartup",  ClearOrphanedCacheOnStartup),
                new XElement("ConfirmBeforeDelete",          ConfirmBeforeDelete),
                new XElement("ConfirmBeforeOverwrite",       ConfirmBeforeOverwrite),
                new XElement("ZipExtractPrefixZipName",      ZipExtractPrefixZipName),
                new XElement("HiddenExtensions",     HiddenExtensions),
                new XElement("CacheDirUseDefault",   CacheDirUseDefault),
                new XElement("CacheDirCustom",       CacheDirCustom),
                new XElement("SortMode",             SortMode.ToString()),
                new XElement("StartupMode",          StartupMode.ToString()),
                new XElement("ViewerSpreadMode",     ViewerSpreadMode),
                new XElement("ViewerRightToLeft",    ViewerRightToLeft),
                new XElement("FixedFolder",          FixedFolder),
                new XElement("LastFolder",           LastFolder),
                new XElement("ExternalPrograms",
                    ExternalPrograms.Select(p => new XElement("Program",
                        new XElement("Name", p.Name),
                        new XElement("Path", p.Path)))),
                new XElement("BookmarkCategories",
                    BookmarkCategories.Select(bc => new XElement("Category",
                        new XAttribute("name", bc.Name),
                        bc.Paths.Select(f => new XElement("Folder", f))))),
                new XElement("BookmarkExpandedCategories",
                    BookmarkExpandedCategories.Select(name => new XElement("Category", name))),
                new XElement("FolderHistory",
                    FolderHistory.Select(f => new XElement("Folder", f))),
                SavePreset("Preset4K",  Preset4K),
                SavePreset("PresetFHD", PresetFHD));
            // Overwrites the file at SettingsPath in full; nothing from the old file is merged.
            new XDocument(root).Save(SettingsPath);
        }
        catch { }
    }

    /// <summary>
    /// Accepts "RRGGBB" with an optional leading '#' and surrounding whitespace. "#78AFFF" gives v
    /// = 0x78AFFF, so R = 120, G = 175, B = 255. Eight-digit ARGB strings or three-digit short
    /// forms return the fallback.
    /// </summary>
    private static Color ParseColor(string? s, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        // TrimStart drops any number of leading '#' characters, so "##78AFFF" also parses.
        s = s.Trim().TrimStart('#');
        // The length check rejects any value that is not exactly six digits before the numeric
        // parse.
        if (s.Length == 6 && int.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            return Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255);
        return fallback;
    }

    /// <summary>
    /// Emits uppercase two-digit hex per channel and drops alpha. Color(120, 175, 255) becomes
    /// "#78AFFF", which ParseColor reads back to the same RGB.
    /// </summary>
    public static string ToHex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

    /// <summary>
    /// Each field falls back to the same default as the LayoutPreset initializers when its child
    /// element is missing.
    /// </summary>
    private static LayoutPreset LoadPreset(XElement? el)
    {
        // A missing preset element yields an unset preset rather than null, so Preset4K and
        // PresetFHD are never null after Load.
        if (el is null) return new LayoutPreset();
        return new LayoutPreset
        {
            IsSet              = (bool?)el.Element("IsSet") ?? false,
            LeftPaneWidth      = (int?)el.Element("LeftPaneWidth") ?? 260,
            BookmarkSplitHeight = (int?)el.Element("BookmarkSplitHeight") ?? 200,
            ThumbnailSize      = (int?)el.Element("ThumbnailSize") ?? 160,
            FontSize           = (float?)el.Element("FontSize") ?? 9f,
        };
    }

    /// <summary>
    /// FontSize is passed as a float, which XElement formats with the invariant culture, matching
    /// the float read in LoadPreset.
    /// </summary>
    private static XElement SavePreset(string tag, LayoutPreset p) =>
        new XElement(tag,
            new XElement("IsSet",              p.IsSet),
            new XElement("LeftPaneWidth",      p.LeftPaneWidth),
            new XElement("BookmarkSplitHeight", p.BookmarkSplitHeight),
            new XElement("ThumbnailSize",      p.ThumbnailSize),
            new XElement("FontSize",           p.FontSize));
}

// ======================================================================
// ファイル転送の結果
// ======================================================================

internal class TransferResult
{
    /// <summary>
    /// Count of items transferred; Skipped and Failed are counted separately from it.
    /// </summary>
    public int Ok { get; set; }
    public int Skipped { get; set; }
    public bool Cancelled { get; set; }
    /// <summary>
    /// Derived rather than stored, so every message added to Errors counts as one failure.
    /// </summary>
    public int Failed => Errors.Count;
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Sources removed during the transfer, kept apart from the success count.
    /// </summary>
    public List<string> RemovedSources { get; } = new();
}
