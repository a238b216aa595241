/*
 * Asks the Windows shell for an item's thumbnail through the COM interface IShellItemImageFactory
 * and copies the resulting HBITMAP into a Bitmap. Any failure in creating the item or the image
 * gives null.
 */
using System.Runtime.InteropServices;

namespace LorraVex.Thumbnails;

/// <summary>
/// Windows シェルのサムネイル（IShellItemImageFactory）。フォルダや動画に使う。
/// シェルが無い・失敗したときは null を返し、呼び出し側の代替表示に任せる。
/// </summary>
public static class WindowsThumbnailProvider
{
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig makes GetImage return its HRESULT instead of throwing; any nonzero value is
        /// treated as failure.
        /// </summary>
        [PreserveSig] int GetImage(SIZE size, int flags, out nint phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, nint pbc,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    /// <summary>
    /// RESIZETOFIT is the zero default flag. THUMBNAILONLY refuses to fall back to an icon.
    /// </summary>
    private const int SIIGBF_RESIZETOFIT = 0x00, SIIGBF_THUMBNAILONLY = 0x08;

    public static Bitmap? GetThumbnail(string path, int size, bool isFolder)
    {
        try
        {
            // With PreserveSig false, a failing SHCreateItemFromParsingName throws, and the catch
            // below turns that into null.
            SHCreateItemFromParsingName(path, 0, typeof(IShellItemImageFactory).GUID, out var factory);
            // フォルダはアイコンではなく中身のサムネイルだけを求める（無ければ呼び出し側のプレビュー）
            int flags = isFolder ? SIIGBF_THUMBNAILONLY : SIIGBF_RESIZETOFIT;
            if (factory.GetImage(new SIZE { cx = size, cy = size }, flags, out var hbm) != 0 || hbm == 0) return null;
            // Image.FromHbitmap makes its own copy, so the GDI handle is freed right away in
            // finally.
            try { return Image.FromHbitmap(hbm); }
            finally { DeleteObject(hbm); }
        }
        catch { return null; }
    }
}
