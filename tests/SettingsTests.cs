/*
 * Covers three features: settings saved through the settings dialog, removal of cache files whose
 * image no longer exists, and background filling of the thumbnail cache beyond the first displayed
 * batch.
 */
using LorraVex.Thumbnails;

namespace LorraVex.Tests;

public class SettingsTests : UiTest
{
    private static void SetJpgQuality(Form dlg, int value) =>
        ((NumericUpDown)dlg.Controls.Find("ConvertJpgQuality", true)[0]).Value = value;

    [Fact]
    public void DialogOkSavesAndCancelLeaves()
    {
        var f = Open(Dir);
        // The answer is queued before the click because the click blocks inside the modal dialog.
        AnswerDialog(DialogResult.OK, dlg => SetJpgQuality(dlg, 55));
        Call(f, "BtnSettings_Click", null, EventArgs.Empty);
        Assert.Contains("<ConvertJpgQuality>55</ConvertJpgQuality>", File.ReadAllText(AppSettings.SettingsPath));
        // Cancel after editing to 33 must leave both the in-memory value and the file at 55.
        AnswerDialog(DialogResult.Cancel, dlg => SetJpgQuality(dlg, 33));
        Call(f, "BtnSettings_Click", null, EventArgs.Empty);
        Assert.Equal(55, AppSettings.ConvertJpgQuality);
        Assert.Contains("<ConvertJpgQuality>55</ConvertJpgQuality>", File.ReadAllText(AppSettings.SettingsPath));
    }

    [Fact]
    public void StartUpCleanupDeletesOnlyOrphanedCacheFiles()
    {
        string keep = MakeImage("keep.png"), gone = MakeImage("gone.png");
        // The first run creates cache files for both images; the second run is the startup with
        // cleanup enabled.
        Open(Dir).Dispose();
        string keepCache = ThumbnailCache.CacheFileOf(keep, AppSettings.ThumbnailSize);
        string goneCache = ThumbnailCache.CacheFileOf(gone, AppSettings.ThumbnailSize);
        Assert.True(File.Exists(goneCache));
        File.Delete(gone);
        // Only gone.png has been deleted, so only its cache file may disappear.
        Open(Dir, "<ClearOrphanedCacheOnStartup>true</ClearOrphanedCacheOnStartup>");
        Assert.False(File.Exists(goneCache));
        Assert.True(File.Exists(keepCache));
    }

    [Fact]
    public void PreloadFillsCacheBeyondFirstBatch()
    {
        var images = Enumerable.Range(0, 12).Select(i => MakeImage($"{i:00}.png")).ToList();
        // Uses 12 images at size 800 without waiting for the load, so the state right after the
        // first batch can be observed.
        var f = Open(Dir, "<ThumbnailSize>800</ThumbnailSize><PreloadAllThumbnails>true</PreloadAllThumbnails>", waitLoaded: false);
        Pump(() => Status(f).Contains("件表示済み"));
        int first = Get<int>(f, "_loadedUpto");
        // Between 1 and 11 means the first batch did not cover all 12 images.
        Assert.InRange(first, 1, 11);
        Pump(() => images.All(p => File.Exists(ThumbnailCache.CacheFileOf(p, 800))));
        // Preloading fills the cache for all 12 images without moving _loadedUpto, so no more
        // items were displayed.
        Assert.Equal(first, Get<int>(f, "_loadedUpto"));
    }
}
