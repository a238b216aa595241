/*
 * Encodes a place inside a zip archive as one path string: the zip file path, then "!", then the
 * inner path. Make builds these strings and TryParse splits them, and GetParent and ReadAllBytes
 * build on that round trip. TryParse returns inner paths with "/" separators to match the entry
 * names, while Make writes them with the platform separator. ZipImageLoader turns the image
 * entries of one archive into such paths.
 */
using System.IO.Compression;

namespace LorraVex.Archive;

/// <summary>
/// zip の中をフォルダとして扱うパス。zip ファイルのパスに「!」と中のパスを続ける
/// （例: C:\pics\a.zip!\sub\001.png）。中のパスは zip のエントリ名と同じく「/」区切りで返す。
/// </summary>
public static class ZipBrowser
{
    private const string Mark = ".zip!";

    public static string Make(string zipFile, string inner)
    {
        inner = inner.Replace('\\', '/').Trim('/');
        return zipFile + "!" + (inner.Length == 0 ? "" : Path.DirectorySeparatorChar + inner.Replace('/', Path.DirectorySeparatorChar));
    }

    public static bool IsZipPath(string? path) => path != null && TryParse(path, out _, out _);

    public static bool TryParse(string path, out string zipFile, out string inner)
    {
        // Only the first ".zip!" counts, and it is matched without regard to case. It marks a zip
        // path only when it ends the string or is followed by a separator, so "a.zip!x" is not a
        // zip path.
        int i = path.IndexOf(Mark, StringComparison.OrdinalIgnoreCase);
        int end = i + Mark.Length;
        if (i < 0 || (end < path.Length && path[end] != '/' && path[end] != '\\'))
        {
            zipFile = inner = "";
            return false;
        }
        // For C:\pics\a.zip!\sub\001.png, end points just past "!". Subtracting one drops the "!",
        // giving zipFile C:\pics\a.zip and inner sub/001.png.
        zipFile = path.Substring(0, end - 1);
        inner   = path.Substring(end).Replace('\\', '/').Trim('/');
        return true;
    }

    /// <summary>zip の中の一段上。zip の最上位ならその zip があるフォルダ。</summary>
    public static string? GetParent(string path)
    {
        if (!TryParse(path, out var zipFile, out var inner)) return Path.GetDirectoryName(path);
        if (inner.Length == 0) return Path.GetDirectoryName(zipFile);
        // An inner path of sub/001.png goes up to sub. An inner path with no "/" goes up to the
        // zip's root, written as "a.zip!".
        int k = inner.LastIndexOf('/');
        return Make(zipFile, k < 0 ? "" : inner.Substring(0, k));
    }

    /// <summary>エントリ名（「/」区切り、フォルダは末尾の「/」なし）とエントリ。</summary>
    public static IEnumerable<(string Name, ZipArchiveEntry Entry)> Entries(ZipArchive zip) =>
        zip.Entries.Select(e => (e.FullName.Replace('\\', '/').Trim('/'), e));

    /// <summary>zip パスが指すエントリの中身。</summary>
    public static byte[] ReadAllBytes(string path)
    {
        if (!TryParse(path, out var zipFile, out var inner)) return File.ReadAllBytes(path);
        using var zip = ZipFile.OpenRead(zipFile);
        // The name is compared case-sensitively. First throws InvalidOperationException when no
        // entry matches the inner path.
        var entry = Entries(zip).First(e => e.Name == inner).Entry;
        using var s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}

/// <summary>zip の画像を通しで読むための一覧。</summary>
public static class ZipImageLoader
{
    /// <summary>zip 内の画像エントリ（中のフォルダも含む）を名前順に、zip パスで返す。</summary>
    public static List<string> GetImagePaths(string zipFile)
    {
        // Any failure, such as a missing or damaged archive, returns an empty list instead of
        // throwing.
        try
        {
            using var zip = ZipFile.OpenRead(zipFile);
            return ZipBrowser.Entries(zip)
                .Where(e => MainForm.ImageExts.Contains(Path.GetExtension(e.Name).ToLowerInvariant()))
                .Select(e => e.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => ZipBrowser.Make(zipFile, n))
                .ToList();
        }
        catch { return new List<string>(); }
    }
}
