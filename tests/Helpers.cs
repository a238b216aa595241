/*
 * Base class for UI tests that run MainForm the way the program starts it. Each instance gets its
 * own temporary folder. Open writes a settings file into it, then builds and shows the form, and
 * Pump runs the message loop until a condition holds. Private fields and methods are reached by
 * reflection through Get and Call. Modal dialogs are answered by WinForms timers that poll for a
 * modal form. Parallel runs are turned off because every test writes the single
 * AppSettings.SettingsPath and shares the static AppSettings values.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using LorraVex;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorraVex.Tests;

/// <summary>Drives MainForm as Program.Main creates it: a settings file, a shown window, a message pump.</summary>
public abstract class UiTest : IDisposable
{
    /// <summary>
    /// The GUID makes the folder unique per test instance; the thumbnail cache is also placed
    /// inside it, so nothing is left across tests once Dispose deletes it.
    /// </summary>
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "lvx-" + Guid.NewGuid().ToString("N"));
    private MainForm? _form;
    /// <summary>
    /// Timers still waiting for a dialog. Each timer removes itself once it finds one, so any timer
    /// left at Dispose means an expected dialog never opened.
    /// </summary>
    private readonly List<System.Windows.Forms.Timer> _dialogs = new();

    protected UiTest() => Directory.CreateDirectory(Dir);

    /// <summary>Writes the settings file beside the exe (start folder, a cache of this test's own) plus extra XML.</summary>
    protected void Settings(string folder, string extra = "") =>
        File.WriteAllText(AppSettings.SettingsPath,
            $"<Settings><LastFolder>{folder}</LastFolder><SortMode>NameAsc</SortMode><StartupMode>LastFolder</StartupMode>" +
            $"<CacheDirUseDefault>false</CacheDirUseDefault><CacheDirCustom>{Dir}/.cache</CacheDirCustom>{extra}</Settings>");

    protected MainForm Open(string folder, string extra = "", bool waitLoaded = true)
    {
        // The settings file is written before the form is constructed. With waitLoaded false the
        // caller pumps for its own condition, for example to observe the state before loading
        // finishes.
        Settings(folder, extra);
        _form = new MainForm();
        _form.Show();
        if (waitLoaded) Pump(() => Loaded(_form));
        return _form;
    }

    /// <summary>
    /// Loading counts as finished when the form's private _uiTimer field is null.
    /// </summary>
    protected static bool Loaded(MainForm f) => Get<object>(f, "_uiTimer") == null;

    protected static void Pump(Func<bool> until, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        // Runs DoEvents at least once, with 5 ms sleeps, until the condition holds or ms (default
        // 15 000) passes. The assert checks the condition once more, so a timeout fails with
        // "timed out".
        do { Application.DoEvents(); Thread.Sleep(5); } while (!until() && sw.ElapsedMilliseconds < ms);
        Assert.True(until(), "timed out");
    }

    /// <summary>
    /// Picks the first method with this name and argument count, of any visibility, instance or
    /// static. Overloads with the same arity are not told apart, and exceptions arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    protected static object? Call(object o, string name, params object?[] args) =>
        o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);

    /// <summary>
    /// Finds only instance fields declared on the runtime type itself. A wrong name makes GetValue
    /// run on null and throw NullReferenceException.
    /// </summary>
    protected static T Get<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    /// <summary>
    /// Names come in the form's own item order, which the sort and filter tests compare against.
    /// </summary>
    protected static List<string> Names(MainForm f) => Get<List<Index.FolderItem>>(f, "_items").Select(i => i.Name).ToList();

    protected static string Status(MainForm f) => Get<ToolStripStatusLabel>(f, "_lblStatus").Text;

    protected string MakeImage(string name, int w = 40, int h = 30, Color? color = null)
    {
        string path = Path.Combine(Dir, name);
        // Parent folders are created so names like "x/a/c.png" work. The image is a solid-colour
        // PNG, 40×30 red by default.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp)) g.Clear(color ?? Color.Red);
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>An item of the context menu on screen, by the starts of its texts down the submenus (Mono's list of tool strips).</summary>
    protected static ToolStripItem MenuItem(params string[] texts)
    {
        // Reads ToolStripManager's private static list of weak references and takes the last
        // visible ContextMenuStrip. Each text then picks the first item starting with it and
        // descends into that item's drop-down, so ("A", "Edit") finds submenu A, then Edit. First
        // throws if any step has no match.
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        ToolStripItemCollection items = strips.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible).Items;
        ToolStripItem item = null!;
        foreach (var t in texts)
        {
            item = items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(t));
            items = (item as ToolStripMenuItem)?.DropDownItems!;
        }
        return item;
    }

    /// <summary>Closes the next modal MessageBox (or dialog) with the given result, after edit, while the test waits in it.</summary>
    protected void AnswerDialog(DialogResult result, Action<Form>? edit = null)
    {
        // The timer ticks on the UI thread, so it also fires inside the modal loop that the
        // caller's click blocks in. Ticks do nothing until a modal form exists.
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        _dialogs.Add(t);
        t.Tick += (s, e) =>
        {
            var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
            if (dlg == null) return;
            // Disposed before edit runs, so the dialog is answered once only.
            t.Dispose();
            _dialogs.Remove(t);
            edit?.Invoke(dlg);
            // Setting DialogResult on a modal form closes it and makes ShowDialog return this
            // result.
            dlg.DialogResult = result;
        };
        t.Start();
    }

    public void Dispose()
    {
        if (_form != null) Get<CancellationTokenSource>(_form, "_cts").Cancel();
        _form?.Dispose();
        // Deletion errors are swallowed, for example when a file is still open or the folder is
        // already gone.
        try { Directory.Delete(Dir, true); } catch { }
        // The timers are disposed before the assert, so a failing assert cannot leave a timer
        // firing into a later test.
        _dialogs.ForEach(t => t.Dispose());
        Assert.True(_dialogs.Count == 0, "a dialog that was answered for did not open");
    }
}
