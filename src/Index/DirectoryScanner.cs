/*
 * Builds the display list for a folder or a place inside a zip, drops the kinds switched off in
 * AppSettings, and orders folders first. Scan collects each entry with its date and size, either
 * from the file system or through ScanZip. It then filters with IsShown and sorts with LINQ.
 * KindOf classifies entries by extension, and HiddenExtensionList parses the HiddenExtensions
 * setting. FolderItem is an immutable pair of path and kind, with its name taken from the path.
 */
using System.IO.Compression;

namespace LorraVex.Index;

public class FolderItem
{
    public FolderItem(string path, ItemKind kind)
    {
        Path = path;
        Kind = kind;
    }

    public string Path { get; }
    public ItemKind Kind { get; }
    /// <summary>
    /// System.IO.Path is written in full because the Path property hides the class name. For zip
    /// paths, GetFileName returns the last part of the inner path.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>フォルダ（または zip の中）の一覧を作る。表示フィルターと並び順は AppSettings に従う。</summary>
public static class DirectoryScanner
{
    /// <summary>
    /// フォルダを先に、AppSettings.SortMode の順で返す。includeAllFiles が false なら
    /// 画像・zip・ショートカット・動画（.mp4）以外のファイルは含めない。
    /// </summary>
    public static List<FolderItem> Scan(string folder, bool includeAllFiles, SortOrder order)
    {
        var found = new List<(FolderItem Item, DateTime Date, long Size)>();
        var hiddenExts = HiddenExtensionList();
        // An entry is hidden only when ShowHiddenFiles is off and it has the Hidden attribute, its
        // name starts with a dot, or, for files, its extension is listed. Only file-system entries
        // go through this check, because ScanZip adds zip entries without it.
        bool IsHidden(FileSystemInfo fi) => !AppSettings.ShowHiddenFiles
            && ((fi.Attributes & FileAttributes.Hidden) != 0 || fi.Name.StartsWith(".")
                || (fi is FileInfo && hiddenExts.Contains(fi.Extension.ToLowerInvariant())));
        // Any error, such as a missing folder, denied access or an unreadable zip, keeps whatever
        // was collected so far. That partial or empty list is still filtered and sorted rather
        // than an exception being raised.
        try
        {
            if (ZipBrowser.TryParse(folder, out var zipFile, out var inner))
                ScanZip(zipFile, inner, found);
            else
            {
                var dir = new DirectoryInfo(folder);
                foreach (var d in dir.EnumerateDirectories())
                    if (!IsHidden(d)) found.Add((new FolderItem(d.FullName, ItemKind.Folder), d.LastWriteTime, 0));
                foreach (var f in dir.EnumerateFiles())
                    if (!IsHidden(f)) found.Add((new FolderItem(f.FullName, KindOf(f.Name)), f.LastWriteTime, f.Length));
            }
        }
        catch { }

        var mode = AppSettings.SortMode;
        // The order argument matters only when it is SortOrder.Name. OrderBy is stable, so that
        // pre-sorted name order survives inside each folder or file group whenever the SortMode
        // key ties or the mode falls to the default case.
        var list = found.Where(x => IsShown(x.Item, includeAllFiles)).ToList();
        // 名前順に並べてから安定ソートで SortMode のキーを当てる
        if (order == SortOrder.Name)
            list = list.OrderBy(x => x.Item.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // With SizeDesc, for example, folders come first because their key is 0. Files follow,
        // largest first.
        IOrderedEnumerable<(FolderItem Item, DateTime Date, long Size)> sorted =
            list.OrderBy(x => x.Item.Kind == ItemKind.Folder ? 0 : 1);
        sorted = mode switch
        {
            SortMode.NameDesc => sorted.ThenByDescending(x => x.Item.Name, StringComparer.CurrentCultureIgnoreCase),
            SortMode.DateAsc  => sorted.ThenBy(x => x.Date),
            SortMode.DateDesc => sorted.ThenByDescending(x => x.Date),
            SortMode.SizeAsc  => sorted.ThenBy(x => x.Size),
            SortMode.SizeDesc => sorted.ThenByDescending(x => x.Size),
            _                 => sorted,
        };
        return sorted.Select(x => x.Item).ToList();
    }

    internal static ItemKind KindOf(string name)
    {
        // The extension is lowercased before the lookups. A .mp4 file is therefore Other here and
        // is handled separately in IsShown.
        string ext = Path.GetExtension(name).ToLowerInvariant();
        if (MainForm.ImageExts.Contains(ext)) return ItemKind.Image;
        return ext switch { ".zip" => ItemKind.Zip, ".lnk" => ItemKind.Shortcut, _ => ItemKind.Other };
    }

    private static void ScanZip(string zipFile, string inner, List<(FolderItem, DateTime, long)> found)
    {
        using var zip = ZipFile.OpenRead(zipFile);
        // The prefix is empty at the zip's root and "sub/" inside sub. For the entry sub/a/b.png,
        // rest is a/b.png, the slash is at index 1, and the child is folder "a".
        string prefix = inner.Length == 0 ? "" : inner + "/";
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, entry) in ZipBrowser.Entries(zip))
        {
            // Entries outside the current folder are skipped, and so is the folder's own entry.
            // For example, "sub" trimmed is shorter than the prefix "sub/".
            if (name.Length <= prefix.Length || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rest = name.Substring(prefix.Length);
            int slash = rest.IndexOf('/');
            bool isDir = slash >= 0 || entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
            string child = slash >= 0 ? rest.Substring(0, slash) : rest;
            // A folder shows up once for every entry beneath it, so the set admits each folder
            // name only once, ignoring case. File names are not checked for duplicates.
            if (isDir && !folders.Add(child)) continue;
            string path = ZipBrowser.Make(zipFile, prefix + child);
            // zip の中の zip やショートカットは開けないので「その他」
            var kind = isDir ? ItemKind.Folder : KindOf(child) is ItemKind.Image ? ItemKind.Image : ItemKind.Other;
            // A folder gets the date of the first entry seen under it and a size of 0.
            found.Add((new FolderItem(path, kind), entry.LastWriteTime.DateTime, isDir ? 0 : entry.Length));
        }
    }

    /// <summary>設定の HiddenExtensions（「,」「;」空白区切り、先頭の「.」は省略可）。</summary>
    internal static HashSet<string> HiddenExtensionList() =>
        new(AppSettings.HiddenExtensions.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(e => "." + e.Trim().TrimStart('.').ToLowerInvariant()));

    /// <summary>
    /// Zip files are always shown, and .mp4 files follow ShowVideos. Any other unclassified file
    /// appears only when includeAllFiles is true.
    /// </summary>
    private static bool IsShown(FolderItem item, bool includeAllFiles) => item.Kind switch
    {
        ItemKind.Folder   => AppSettings.ShowFolders,
        ItemKind.Image    => AppSettings.ShowImages,
        ItemKind.Shortcut => AppSettings.ShowShortcuts,
        ItemKind.Zip      => true,
        _ => Path.GetExtension(item.Path).Equals(".mp4", StringComparison.OrdinalIgnoreCase)
            ? AppSettings.ShowVideos
            : includeAllFiles,
    };
}
