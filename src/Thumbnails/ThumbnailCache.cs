/*
 * Produces thumbnails for image files and for images inside zips, through two cache layers. Get
 * first looks in an in-memory dictionary keyed by size, path and a source stamp. On a miss,
 * LoadOrBuild tries the disk file, whose header must match the path and stamp. Failing that, it
 * decodes the original with LoadImage, shrinks it with ScaleToFit and rewrites the disk file.
 * Bitmaps in memory are handed to callers as shared objects and are disposed only in DisposeAll.
 * Preload and ClearOrphaned work on the disk side only.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

namespace LorraVex.Thumbnails;

/// <summary>
/// サムネイルのキャッシュ。メモリ上のものは呼び出し側と共有し、DisposeAll で破棄する。
/// ディスクには AppSettings.CacheDir に 1 枚 1 ファイルで置く。ファイルの先頭行は
/// 「元のパス\t更新日時\tサイズ」で、元画像が変わっていれば作り直す。続きは PNG。
/// </summary>
public static class ThumbnailCache
{
    /// <summary>
    /// Keys have the form "size|path|stamp", so each size and each version of a source gets its own
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Bitmap> _memory = new();

    /// <summary>画像（zip の中の画像も）のサムネイル。読めなければ null。</summary>
    public static Bitmap? Get(string path)
    {
        int size = AppSettings.ThumbnailSize;
        // 元画像の更新日時とサイズも鍵に入れ、変わったファイルは作り直す
        string? stamp = Stamp(path);
        // For example "160|C:\a.png|<ticks>\t<length>". When the stamp is null, the key ends in
        // nothing, but LoadOrBuild then returns null, so nothing is stored under that key.
        string key = size + "|" + path + "|" + stamp;
        if (_memory.TryGetValue(key, out var bmp)) return bmp;
        bmp = LoadOrBuild(path, size, stamp);
        if (bmp == null) return null;
        // Two threads can build the same thumbnail at once. The one whose bitmap lost in GetOrAdd
        // disposes it and returns the shared one, so the dictionary never holds duplicates.
        var shared = _memory.GetOrAdd(key, bmp);
        if (shared != bmp) bmp.Dispose();
        return shared;
    }

    /// <summary>フォルダ内の名前順で最初の画像のサムネイル。</summary>
    public static Bitmap? GetFolderPreview(string folder)
    {
        try
        {
            // Extensions are lowercased before the ImageExts check, and names are sorted ignoring
            // case; any directory error gives null.
            var first = Directory.EnumerateFiles(folder)
                .Where(f => MainForm.ImageExts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            return first == null ? null : Get(first);
        }
        catch { return null; }
    }

    /// <summary>zip 内の最初の画像のサムネイル。</summary>
    public static Bitmap? GetZipPreview(string zipFile)
    {
        var first = ZipImageLoader.GetImagePaths(zipFile).FirstOrDefault();
        return first == null ? null : Get(first);
    }

    public static void DisposeAll()
    {
        // Keys are copied first so that removal does not disturb enumeration. Each bitmap is
        // disposed under its own lock, so disposal waits for any code holding that same lock.
        foreach (var key in _memory.Keys.ToArray())
            if (_memory.TryRemove(key, out var bmp))
                lock (bmp) bmp.Dispose();
    }

    /// <summary>ディスクキャッシュのファイル名（パスとサイズのハッシュ）。</summary>
    public static string CacheFileOf(string path, int size)
    {
        using var sha = SHA1.Create();
        // The stamp is not part of the name, so a changed source reuses the same file, and the
        // header check in ReadCacheFile is what detects that it is stale.
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(size + "|" + path));
        // The name is the 40 lowercase hex digits of the hash followed by ".thumb".
        return Path.Combine(AppSettings.CacheDir, string.Concat(hash.Select(b => b.ToString("x2"))) + ".thumb");
    }

    /// <summary>元画像の更新日時とサイズ。zip の中の画像は zip ファイルのもの。読めなければ null。</summary>
    private static string? Stamp(string path)
    {
        try
        {
            // An image inside a zip takes the zip file's time and length, so any change to the zip
            // makes all of its thumbnails stale.
            string file = ZipBrowser.TryParse(path, out var zipFile, out _) ? zipFile : path;
            var fi = new FileInfo(file);
            return fi.Exists ? fi.LastWriteTimeUtc.Ticks + "\t" + fi.Length : null;
        }
        catch { return null; }
    }

    private static Bitmap? LoadOrBuild(string path, int size, string? stamp)
    {
        try
        {
            // Without a stamp there is nothing to check the disk file against, so nothing is
            // built.
            if (stamp == null) return null;
            // The header is a single line of the form "path\tticks\tlength\n"; SourceOf reads its
            // first field back.
            string header = path + "\t" + stamp + "\n";
            string cacheFile = CacheFileOf(path, size);
            var cached = ReadCacheFile(cacheFile, header);
            if (cached != null) return cached;

            using var full = LoadImage(path);
            if (full == null) return null;
            var thumb = ScaleToFit(full, size);
            // Failing to write the disk file still returns the new thumbnail; only the caching is
            // lost.
            try
            {
                Directory.CreateDirectory(AppSettings.CacheDir);
                using var fs = File.Create(cacheFile);
                var head = Encoding.UTF8.GetBytes(header);
                fs.Write(head, 0, head.Length);
                thumb.Save(fs, ImageFormat.Png);
            }
            catch { }
            return thumb;
        }
        catch { return null; }
    }

    private static Bitmap? ReadCacheFile(string cacheFile, string header)
    {
        if (!File.Exists(cacheFile)) return null;
        var data = File.ReadAllBytes(cacheFile);
        var head = Encoding.UTF8.GetBytes(header);
        // A file that stops right after the header, or whose header differs (another source
        // version), returns null so that the thumbnail is rebuilt.
        if (data.Length <= head.Length || !data.Take(head.Length).SequenceEqual(head)) return null;
        // The PNG part starts right after the header bytes. The decoded image is copied into a new
        // Bitmap so that it stays usable after the stream is closed.
        using var ms = new MemoryStream(data, head.Length, data.Length - head.Length);
        using var img = Image.FromStream(ms);
        return new Bitmap(img);
    }

    /// <summary>ディスクキャッシュだけを作る（メモリには残さない）。</summary>
    public static void Preload(string path) => LoadOrBuild(path, AppSettings.ThumbnailSize, Stamp(path))?.Dispose();

    /// <summary>元画像（zip の中の画像なら zip）が無くなったキャッシュファイルを消す。</summary>
    public static void ClearOrphaned()
    {
        try
        {
            foreach (var file in Directory.GetFiles(AppSettings.CacheDir, "*.thumb"))
            {
                string? src = SourceOf(file);
                // A cache file for an image inside a zip counts as orphaned only when the zip file
                // itself is gone.
                if (src != null && ZipBrowser.TryParse(src, out var zipFile, out _)) src = zipFile;
                if (src == null || !File.Exists(src)) File.Delete(file);
            }
        }
        catch { }
    }

    /// <summary>キャッシュファイルの先頭行から元のパスを読む。</summary>
    public static string? SourceOf(string cacheFile)
    {
        using var r = new StreamReader(cacheFile, Encoding.UTF8);
        // Returns the text before the first tab of the header line, or null for an empty file.
        return r.ReadLine()?.Split('\t')[0];
    }

    /// <summary>
    /// 画像を原寸で読む（zip の中も）。GDI+ が読めない形式（WebP など）は SkiaSharp で読む。
    /// </summary>
    public static Bitmap? LoadImage(string path)
    {
        try
        {
            // ReadAllBytes serves both plain files and images inside zips.
            var data = ZipBrowser.ReadAllBytes(path);
            try
            {
                using var ms = new MemoryStream(data);
                using var img = Image.FromStream(ms);
                return new Bitmap(img);
            }
            catch (ArgumentException)
            {
                // GDI+ throws ArgumentException for formats it cannot read. SkiaSharp then decodes
                // the bytes and re-encodes them as PNG so that GDI+ can build the Bitmap.
                using var sk = SKBitmap.Decode(data);
                if (sk == null) return null;
                using var skImg = SKImage.FromBitmap(sk);
                using var png = skImg.Encode(SKEncodedImageFormat.Png, 100);
                using var ms = new MemoryStream(png.ToArray());
                return new Bitmap(ms);
            }
        }
        catch { return null; }
    }

    /// <summary>縦横比を保って size×size に収めた新しいビットマップ。</summary>
    public static Bitmap ScaleToFit(Bitmap src, int size)
    {
        // The scale is capped at 1, so images are only ever shrunk. An 800×400 image at size 200
        // gives min(0.25, 0.5) = 0.25, which is 200×100. A 50×40 image stays 50×40.
        double scale = Math.Min(1.0, Math.Min((double)size / src.Width, (double)size / src.Height));
        // Max(1) keeps extreme shapes from reaching 0: a 1000×1 image at size 100 rounds 0.1 to 0,
        // which becomes 1.
        int w = Math.Max(1, (int)Math.Round(src.Width * scale));
        int h = Math.Max(1, (int)Math.Round(src.Height * scale));
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(src, 0, 0, w, h);
        return bmp;
    }
}
