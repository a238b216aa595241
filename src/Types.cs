/*
 * Enums shared across the app: list sort order, startup folder choice, scan order and the kind of
 * each listed item.
 */
namespace LorraVex;

/// <summary>一覧の並び順（ツールバーのソートボタン）。</summary>
public enum SortMode { NameAsc, NameDesc, DateAsc, DateDesc, SizeAsc, SizeDesc }

/// <summary>起動時に開くフォルダ。</summary>
public enum StartupFolderMode { LastFolder, FixedFolder }

/// <summary>DirectoryScanner.Scan の並び。Name は AppSettings.SortMode の順で、同じキーは名前順。</summary>
public enum SortOrder { Name }

public enum ItemKind { Folder, Image, Zip, Shortcut, Other }
