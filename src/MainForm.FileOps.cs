/*
 * Implements the form's file operations on the current list: copy and cut onto an internal path
 * list, paste, move or copy to a chosen folder, sending to the recycle bin, zip compression and
 * extraction, and image conversion with SkiaSharp. Selections arrive as indices into _items and
 * PathsOf turns them into paths. Moves and copies all go through TransferFiles, whose
 * TransferResult counts feed ReportTransfer. Operations that write to disk finish by reloading the
 * current folder with LoadFolder(pushHistory: false) and then setting the status through
 * SetStatusAfterLoad. Work that would write inside a zip view stops early through RejectIfInZip,
 * while copying out of a zip extracts.
 */
using System.IO.Compression;
using Microsoft.VisualBasic.FileIO;
using SkiaSharp;

namespace LorraVex;

public partial class MainForm : Form
{
    /// <summary>
    /// Out-of-range indices are dropped, so an index that no longer exists yields no path rather
    /// than an exception; order follows the given indices.
    /// </summary>
    private List<string> PathsOf(IEnumerable<int> indices) =>
        indices.Where(i => i >= 0 && i < _items.Count).Select(i => _items[i].Path).ToList();

    /// <summary>
    /// Only records the paths and the cut flag; nothing on disk changes until PasteFiles. Cutting
    /// is refused in a zip view because a move out of a zip only extracts and never removes the
    /// entry, while copying is allowed and extracts at paste time.
    /// </summary>
    private void CopyToClipboard(List<int> targets, bool cut)
    {
        if (cut && RejectIfInZip()) return;
        _clipboardFiles = PathsOf(targets);
        _clipboardIsCut = cut;
        HighlightThumb(-1, true);
        SetStatus(cut ? $"{_clipboardFiles.Count}件を切り取り"
            : InZip ? $"{_clipboardFiles.Count}件をコピー（貼り付け先で取り出されます）" : $"{_clipboardFiles.Count}件をコピー");
    }

    private void DoPaste() => PasteFiles();

    /// <summary>クリップボードの項目を現在のフォルダへコピー（切り取りなら移動）する。</summary>
    private void PasteFiles()
    {
        // Nothing happens with an empty clipboard, no current folder, or a zip view as the paste
        // target.
        if (_clipboardFiles == null || _clipboardFiles.Count == 0 || _currentFolder == null || RejectIfInZip()) return;
        bool cut = _clipboardIsCut;
        var files = _clipboardFiles;
        // A cut clipboard is cleared before transferring so the moved paths cannot be pasted a
        // second time; a copy clipboard is kept and can be pasted again.
        if (cut) { _clipboardFiles = null; _clipboardIsCut = false; }
        TransferAndReport(files, _currentFolder, copy: !cut);
    }

    /// <summary>
    /// 移動・コピーの共通処理。zip の中の項目は取り出す。同名があれば ConfirmBeforeOverwrite に従い
    /// 上書き・スキップ・中止を尋ねる（オフなら上書き）。元と同じ場所への貼り付けは何もしない。
    /// </summary>
    private TransferResult TransferFiles(IEnumerable<string> sources, string dest, bool copy)
    {
        // Each source is handled on its own: an exception is stored in Errors as "name: message"
        // and the loop goes on, while Cancel in the overwrite prompt stops all remaining sources.
        var result = new TransferResult();
        foreach (string src in sources)
        {
            // Trimming a trailing separator first keeps GetFileName from returning an empty name
            // for a folder path such as C:\a\b\.
            string name = Path.GetFileName(src.TrimEnd(Path.DirectorySeparatorChar));
            string target = Path.Combine(dest, name);
            bool fromZip = ZipBrowser.IsZipPath(src);
            try
            {
                // Pasting into the folder the item already lives in gives a target equal to the
                // source (ignoring case); it is counted as skipped instead of being written onto
                // itself.
                if (string.Equals(src, target, StringComparison.OrdinalIgnoreCase)) { result.Skipped++; continue; }
                // Blocks a destination that is the source folder or lies beneath it, e.g. src C:\a
                // and dest C:\a\b, which would put the folder inside itself.
                if (!fromZip && Directory.Exists(src) && IsSameOrUnder(src, dest))
                    throw new IOException("フォルダをそれ自身の中へは移動・コピーできません");
                // A file or a folder of the same name both count as existing, whether or not its
                // kind matches the source.
                bool exists = File.Exists(target) || Directory.Exists(target);
                if (exists && AppSettings.ConfirmBeforeOverwrite)
                {
                    var answer = MessageBox.Show($"「{name}」は既にあります。上書きしますか？\n\nはい: 上書き　いいえ: スキップ　キャンセル: 中止",
                        "MIB", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (answer == DialogResult.Cancel) { result.Cancelled = true; break; }
                    if (answer == DialogResult.No) { result.Skipped++; continue; }
                }
                if (fromZip)
                    ExtractZipPath(src, target);
                else if (Directory.Exists(src))
                {
                    // Folders: a copy, or a move onto an existing folder, merges with
                    // CopyDirectory overwriting files; a move then deletes the source after a
                    // merge, or uses a plain Directory.Move when nothing was there.
                    if (copy || exists) FileSystem.CopyDirectory(src, target, overwrite: true);
                    if (!copy) { if (exists) Directory.Delete(src, true); else Directory.Move(src, target); }
                }
                else
                {
                    // A file move onto an existing target deletes the target first, because
                    // File.Move is called here without overwrite and would throw.
                    if (copy) File.Copy(src, target, overwrite: true);
                    else { if (exists) File.Delete(target); File.Move(src, target); }
                }
                result.Ok++;
                // Only real moves list the source as removed; extracting from a zip leaves the
                // archive unchanged.
                if (!copy && !fromZip) result.RemovedSources.Add(src);
            }
            catch (Exception ex) { result.Errors.Add($"{name}: {ex.Message}"); }
        }
        return result;
    }

    /// <summary>zip パスの項目（フォルダなら中身ごと）を target に取り出す。</summary>
    private static void ExtractZipPath(string zipPath, string target)
    {
        // The zip path is split into the archive file and the inner entry path, which selects
        // either one file entry (mapped to target itself) or a whole subtree (mapped below
        // target).
        ZipBrowser.TryParse(zipPath, out var zipFile, out var inner);
        using var zip = ZipFile.OpenRead(zipFile);
        foreach (var (name, entry) in ZipBrowser.Entries(zip))
        {
            // E.g. inner "pics" and entry "pics/a/b.jpg" gives rel "a/b.jpg", written as
            // target\a\b.jpg; an entry "pictures/x" does not match because the slash after inner
            // is required.
            string? rel = name == inner && entry.Name.Length > 0 ? ""
                : name.StartsWith(inner + "/", StringComparison.OrdinalIgnoreCase) ? name.Substring(inner.Length + 1) : null;
            if (rel == null) continue;
            string path = rel.Length == 0 ? target : Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
            // Entries with an empty Name are folder entries and only create the directory, so
            // empty folders in the archive are kept.
            if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
            // Parent folders are created first because ExtractToFile does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwrite: true);
        }
    }

    /// <summary>
    /// Builds one status line from the counts; when several items failed, only the first error text
    /// is shown next to the failure count. E.g. Ok 3, Skipped 1, Failed 2 gives "verb: 3 件完了、1
    /// 件スキップ、2 件失敗: " plus the first error.
    /// </summary>
    private void ReportTransfer(TransferResult r, string verb)
    {
        string text = $"{verb}: {r.Ok} 件完了";
        if (r.Skipped > 0) text += $"、{r.Skipped} 件スキップ";
        if (r.Cancelled)   text += "（中止）";
        if (r.Failed > 0)  text += $"、{r.Failed} 件失敗: {r.Errors[0]}";
        SetStatusAfterLoad(text);
    }

    /// <summary>移動・コピーして結果を表示し、一覧をスクロール位置を保って読み直す。</summary>
    private void TransferAndReport(IEnumerable<string> paths, string dest, bool copy)
    {
        // Only a move is refused in a zip view, so copying out of a zip into another folder still
        // works. The list is reloaded whether or not anything succeeded, and before the report is
        // set.
        if (!copy && RejectIfInZip()) return;
        var r = TransferFiles(paths, dest, copy);
        if (_currentFolder != null) LoadFolder(_currentFolder, pushHistory: false);
        ReportTransfer(r, copy ? "コピー" : "移動");
    }

    private string? ChooseFolder(string title)
    {
        // In a zip view the dialog starts with no preselected folder, because the current location
        // is inside an archive.
        using var dlg = new FolderBrowserDialog { Description = title, SelectedPath = InZip ? "" : _currentFolder ?? "" };
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
    }

    private void DoMoveWithDialog(string[] paths)
    {
        // Refused before the dialog opens, so no destination is asked for a move that
        // TransferAndReport would reject anyway.
        if (RejectIfInZip()) return;
        string? dest = ChooseFolder("移動先のフォルダを選択");
        if (dest != null) TransferAndReport(paths, dest, copy: false);
    }

    private void DoCopyWithDialog(string[] paths)
    {
        string? dest = ChooseFolder("コピー先のフォルダを選択");
        if (dest != null) TransferAndReport(paths, dest, copy: true);
    }

    private void DoMoveToFolderMulti(List<int> targets) => DoMoveWithDialog(PathsOf(targets).ToArray());

    private void DoCopyToFolderMulti(List<int> targets) => DoCopyWithDialog(PathsOf(targets).ToArray());

    /// <summary>
    /// TransferFiles extracts each zip path among the targets, so this copies out of the archive
    /// into the chosen folder.
    /// </summary>
    private void DoCopyFromZipTo(List<int> targets)
    {
        string? dest = ChooseFolder("取り出し先のフォルダを選択");
        if (dest != null) TransferAndReport(PathsOf(targets), dest, copy: true);
    }

    /// <summary>
    /// The ref argument is this method's own parameter, so the list emptied inside
    /// DoDeleteToRecycleBin does not reach the caller's variable.
    /// </summary>
    private void DeleteFiles(List<int> indices) => DoDeleteToRecycleBin(ref indices);

    /// <summary>選択項目をゴミ箱へ送る（ConfirmBeforeDelete なら確認）。削除後 targets は空になる。</summary>
    private void DoDeleteToRecycleBin(ref List<int> targets)
    {
        var paths = PathsOf(targets);
        if (paths.Count == 0 || RejectIfInZip()) return;
        // With ConfirmBeforeDelete on, any answer but Yes cancels the whole deletion; one item is
        // named in the prompt, several show a count.
        if (AppSettings.ConfirmBeforeDelete && MessageBox.Show(
                paths.Count == 1 ? $"「{Path.GetFileName(paths[0])}」をゴミ箱に移動しますか？" : $"{paths.Count} 件をゴミ箱に移動しますか？",
                "MIB", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        var r = new TransferResult();
        foreach (string p in paths)
        {
            try
            {
                // Folders and files need different calls; only error dialogs come from the shell,
                // and an exception is recorded per item without stopping the rest.
                if (Directory.Exists(p)) FileSystem.DeleteDirectory(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else FileSystem.DeleteFile(p, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                r.Ok++;
                r.RemovedSources.Add(p);
            }
            catch (Exception ex) { r.Errors.Add($"{Path.GetFileName(p)}: {ex.Message}"); }
        }
        // The selection is emptied because after the reload the old indices no longer point at the
        // same items.
        targets = new List<int>();
        LoadFolder(_currentFolder!, pushHistory: false);
        ReportTransfer(r, "ゴミ箱に削除");
    }

    /// <summary>dir に name が無ければそのまま、あれば「名前 (2).拡張子」…の空いている名前。</summary>
    private static string FreePath(string dir, string name)
    {
        string path = Path.Combine(dir, name);
        // Files and folders both count as taken, e.g. with a.jpg and "a (2).jpg" present the
        // result is "a (3).jpg"; a name with no extension gives "name (2)".
        for (int n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        return path;
    }

    /// <summary>選択項目を 1 つの zip にまとめ、その名前の変更を始める。</summary>
    private void DoZipCompress(List<int> targets)
    {
        var paths = PathsOf(targets);
        if (paths.Count == 0 || RejectIfInZip()) return;
        // The archive is named after the first selected item and made unique, e.g. selecting
        // folder trip and x.jpg gives trip.zip, or "trip (2).zip" if that exists.
        string zipPath = FreePath(_currentFolder!, Path.GetFileNameWithoutExtension(paths[0].TrimEnd(Path.DirectorySeparatorChar)) + ".zip");
        try
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (string p in paths)
            {
                string name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar));
                if (!Directory.Exists(p)) { zip.CreateEntryFromFile(p, name); continue; }
                // An explicit folder entry keeps empty folders in the archive.
                zip.CreateEntry(name + "/");
                foreach (var e in new DirectoryInfo(p).EnumerateFileSystemInfos("*", System.IO.SearchOption.AllDirectories))
                {
                    // Entry names are relative to the selected folder's parent and use '/', e.g. p
                    // C:\trip with file C:\trip\d\a.jpg gives "trip/d/a.jpg".
                    string rel = name + "/" + e.FullName.Substring(p.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
                    if (e is DirectoryInfo) zip.CreateEntry(rel + "/");
                    else zip.CreateEntryFromFile(e.FullName, rel);
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus($"圧縮に失敗しました: {ex.Message}");
            return;
        }
        // Remembered so the reload can start renaming the new zip.
        _pendingRenamePath = zipPath;
        LoadFolder(_currentFolder!, pushHistory: false);
        SetStatusAfterLoad($"✓ 圧縮完了: {Path.GetFileName(zipPath)}");
    }

    /// <summary>zip を横に作る同名フォルダへ解凍する。ZipExtractPrefixZipName なら最上位の名前に zip 名を付ける。</summary>
    private void DoZipExtract(int idx)
    {
        if (idx < 0 || idx >= _items.Count || RejectIfInZip()) return;
        string zipFile = _items[idx].Path;
        string zipName = Path.GetFileNameWithoutExtension(zipFile);
        // Extraction goes into a new sibling folder named after the zip, e.g. pics.zip to pics, or
        // "pics (2)" when pics exists, so no existing folder is written into.
        string dest = FreePath(Path.GetDirectoryName(zipFile)!, zipName);
        try
        {
            using var zip = ZipFile.OpenRead(zipFile);
            foreach (var (name, entry) in ZipBrowser.Entries(zip))
            {
                // An empty entry name would resolve to dest itself, so it is skipped.
                if (name.Length == 0) continue;
                // The prefix is added to the whole entry path, so only its first part changes:
                // "a/b.jpg" in pics.zip becomes pics\pics_a\b.jpg.
                string rel = AppSettings.ZipExtractPrefixZipName ? zipName + "_" + name : name;
                string path = Path.Combine(dest, rel.Replace('/', Path.DirectorySeparatorChar));
                if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"解凍に失敗しました: {ex.Message}");
            return;
        }
        LoadFolder(_currentFolder!, pushHistory: false);
        SetStatusAfterLoad($"✓ 解凍完了: {Path.GetFileName(dest)}");
    }

    /// <summary>画像を JPG / WebP に変換して元の横に書く（ConvertDeleteOriginal なら元を消す）。</summary>
    private void DoConvertImages(List<int> targets, string format)
    {
        if (RejectIfInZip()) return;
        // Any format other than "jpg" is encoded as WebP.
        bool jpg = format == "jpg";
        int quality = jpg ? AppSettings.ConvertJpgQuality : AppSettings.ConvertWebpQuality;
        var r = new TransferResult();
        foreach (int i in targets.Where(i => i >= 0 && i < _items.Count))
        {
            var item = _items[i];
            // Items that are not images are counted as skipped and appear in the report.
            if (item.Kind != ItemKind.Image) { r.Skipped++; continue; }
            try
            {
                // The output goes beside the source under a free name, so converting a.jpg to JPG
                // writes "a (2).jpg" instead of overwriting the source.
                string dest = FreePath(Path.GetDirectoryName(item.Path)!, Path.GetFileNameWithoutExtension(item.Name) + (jpg ? ".jpg" : ".webp"));
                using (var bmp = SKBitmap.Decode(item.Path) ?? throw new IOException("画像を読み込めません"))
                using (var img = SKImage.FromBitmap(bmp))
                using (var data = img.Encode(jpg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Webp, quality))
                    File.WriteAllBytes(dest, data.ToArray());
                // The original is deleted only after the new file is written, because a failed
                // decode, encode or write throws before this line.
                if (AppSettings.ConvertDeleteOriginal) File.Delete(item.Path);
                r.Ok++;
            }
            catch (Exception ex) { r.Errors.Add($"{item.Name}: {ex.Message}"); }
        }
        LoadFolder(_currentFolder!, pushHistory: false);
        ReportTransfer(r, jpg ? "JPGに変換" : "WebPに変換");
    }
}
