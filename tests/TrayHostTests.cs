/*
 * Tests a tray host loaded by reflection from the tray-host assembly. Most tests build the host
 * in-process with this process as parent and a fresh temp folder, then read or set its private
 * fields and call its private methods. They check the command files it writes, the state file it
 * reads, its menu art and its dark renderer. One test instead starts the real program under mono,
 * to watch its status and heartbeat files and its exit when the parent process ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class TrayHostTests : IDisposable {
  const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;
  /// <summary>
  /// Loaded once per test class; every reflective lookup below resolves types and members from this
  /// assembly.
  /// </summary>
  static readonly Assembly Program = Assembly.Load("tray-host");
  /// <summary>
  /// Each test instance gets a new, uniquely named folder, so command and state files never collide
  /// between tests.
  /// </summary>
  readonly string folder = NewFolder();
  readonly ApplicationContext host;

  // The tray host as Main creates it, with this process as its parent.
  public TrayHostTests() {
    host = (ApplicationContext)Activator.CreateInstance(Program.GetType("TrayHost"),
      Process.GetCurrentProcess().Id, folder);
  }

  public void Dispose() {
    // Disposing the tray icon keeps it from staying in the notification area after a test.
    Get<NotifyIcon>(host, "icon").Dispose();
  }

  static string NewFolder() {
    return Path.Combine(Path.GetTempPath(), "tray-host-" + Guid.NewGuid().ToString("N"));
  }

  static T Get<T>(object target, string field) {
    // Reads private instance fields only; a wrong name gives a null FieldInfo and the test fails
    // there.
    return (T)target.GetType().GetField(field, Inside).GetValue(target);
  }

  static void Set(object target, string field, object value) {
    target.GetType().GetField(field, Inside).SetValue(target, value);
  }

  static object Call(object target, string method, params object[] args) {
    return target.GetType().GetMethod(method, Inside).Invoke(target, args);
  }

  // The commands sent since the last call, oldest first; their files are removed.
  string[] Sent() {
    // Fails if any *.tmp file is still in the folder when the commands are collected.
    Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
    string[] files = Directory.GetFiles(folder, "*.cmd").OrderBy(f => f).ToArray();
    string[] commands = files.Select(File.ReadAllText).ToArray();
    foreach (string file in files) File.Delete(file);
    return commands;
  }

  static void WaitFor(Func<bool> done) {
    // Polls up to 100 times at 100 ms, about ten seconds, then asserts once more so a timeout
    // fails the test.
    for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
    Assert.True(done());
  }

  // The file's text, or null while it is missing or empty.
  static string Read(string path) {
    try {
      string text = File.ReadAllText(path);
      return text.Length > 0 ? text : null;
    } catch (IOException) { return null; }
  }

  static Process Run(params string[] args) {
    // Each argument is wrapped in double quotes and the assembly path goes first, so the program
    // runs under mono with the given arguments.
    return Process.Start(new ProcessStartInfo("mono",
      string.Join(" ", new[] { Program.Location }.Concat(args).Select(a => "\"" + a + "\"")))
      { UseShellExecute = false });
  }

  [Fact]
  public void StartsBeatsAndEndsWithItsParent() {
    string other = NewFolder();
    // A sleeping child process stands in as the parent, so the test can kill it and watch the tray
    // exit.
    var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
    var tray = Run(parent.Id.ToString(), other);
    try {
      string status = Path.Combine(other, "hotkey-status");
      string heartbeat = Path.Combine(other, "heartbeat");
      WaitFor(() => Read(status) != null && Read(heartbeat) != null);
      Assert.Contains(Read(status), new[] { "available", "unavailable" });
      string first = Read(heartbeat), next = null;
      WaitFor(() => (next = Read(heartbeat)) != null && next != first);
      // The heartbeat is compared as a number: the second value read must be greater than the
      // first.
      Assert.True(long.Parse(next) > long.Parse(first));
      parent.Kill();
      Assert.True(tray.WaitForExit(10000));
    } finally {
      if (!tray.HasExited) tray.Kill();
      if (!parent.HasExited) parent.Kill();
    }

    string unused = NewFolder();
    // With only one argument the program must exit within ten seconds without creating the named
    // folder.
    Assert.True(Run(unused).WaitForExit(10000));
    Assert.False(Directory.Exists(unused));
  }

  void ClickAll(ToolStripItemCollection items, List<string> sent) {
    foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>()) {
      // Submenus are walked depth-first rather than clicked, so only leaf entries send commands.
      if (item.HasDropDownItems) { ClickAll(item.DropDownItems, sent); continue; }
      // Disabled entries are skipped, so an entry that is shown but disabled adds nothing to the
      // list.
      if (!item.Enabled) continue;
      item.PerformClick();
      // Commands are collected after each click, so every entry yields one comma-joined element
      // even if it writes several files.
      sent.Add(string.Join(",", Sent()));
    }
  }

  [Fact]
  public void EachMenuEntrySendsItsCommand() {
    var sent = new List<string>();
    ClickAll(Get<NotifyIcon>(host, "icon").ContextMenuStrip.Items, sent);
    // The order is the menu's depth-first order, top to bottom.
    Assert.Equal(new[] {
      "restore", "hide", "passthrough", "pin", "fps-15", "fps-30", "rain", "media",
      "ambience-0", "ambience-1", "ambience-2", "ambience-3",
      "weather-auto", "weather-rain", "weather-clear", "weather-snow", "weather-sakura",
      "size-1", "size-2", "size-3", "license", "quit" }, sent);
  }

  [Fact]
  public void RestoreComesFromTheEntryAndTheHotkey() {
    string hidden = Path.Combine(folder, "tray-hidden");
    var restore = Get<ToolStripMenuItem>(host, "restoreItem");
    var menu = Get<NotifyIcon>(host, "icon").ContextMenuStrip;
    object keys = Get<object>(host, "keys");
    bool registered = (bool)keys.GetType().GetProperty("Registered").GetValue(keys);
    Assert.Equal(registered ? "available" : "unavailable",
      File.ReadAllText(Path.Combine(folder, "hotkey-status")));
    // The disabled entry with this text must be in the menu exactly when the hotkey failed to
    // register.
    Assert.Equal(!registered, menu.Items.Cast<ToolStripItem>().Any(
      item => item.Text == "快捷键不可用" && !item.Enabled));
    Assert.Equal(registered ? "Ctrl+Alt+P" : "", restore.ShortcutKeyDisplayString);

    File.WriteAllText(hidden, "");
    // A nonzero handle makes the host treat a window as hidden; restoring must clear it back to
    // zero.
    Set(host, "hiddenWindow", new IntPtr(1));
    restore.PerformClick();
    Assert.False(File.Exists(hidden));
    Assert.Equal(IntPtr.Zero, Get<IntPtr>(host, "hiddenWindow"));
    Assert.Equal(new[] { "restore" }, Sent());

    File.WriteAllText(hidden, "");
    // 0x0312 is the Windows hotkey message; delivering it directly must have the same effect as
    // the restore entry.
    Call(keys, "WndProc", Message.Create(((NativeWindow)keys).Handle, 0x0312, new IntPtr(1), IntPtr.Zero));
    Assert.False(File.Exists(hidden));
    Assert.Equal(new[] { "restore" }, Sent());
  }

  [Fact]
  public void StateSetsTheMenuAndTheTray() {
    string state = Path.Combine(folder, "tray-state");
    var icon = Get<NotifyIcon>(host, "icon");
    var pin = Get<ToolStripMenuItem>(host, "pinItem");
    Func<string, bool[]> checks = field => Get<ToolStripMenuItem[]>(host, field).Select(c => c.Checked).ToArray();
    Func<bool[]> unlocked = () => Get<ToolStripMenuItem[]>(host, "weatherChoices").Select(c => c.Enabled).ToArray();

    File.WriteAllText(state, "1|15|1|1|1|2|3|snow||3");
    // Opening the menu is what reads the state file, so the checks below reflect the file just
    // written.
    Call(icon.ContextMenuStrip, "OnOpening", new CancelEventArgs());
    Assert.True(pin.Checked);
    Assert.True(Get<ToolStripMenuItem>(host, "rainItem").Checked);
    Assert.True(Get<ToolStripMenuItem>(host, "lockItem").Checked);
    Assert.True(Get<ToolStripMenuItem>(host, "mediaItem").Checked);
    Assert.Equal("帧率 · 15 FPS", Get<ToolStripMenuItem>(host, "fpsItem").Text);
    Assert.Equal(new[] { false, false, true, false }, checks("ambienceChoices"));
    Assert.Equal(new[] { false, false, true }, checks("sizeChoices"));
    // The weather value snow selects the fourth weather choice, and the fifth choice is disabled
    // under this state.
    Assert.Equal(new[] { false, false, false, true, false }, checks("weatherChoices"));
    Assert.Equal(new[] { true, true, true, true, false }, unlocked());
    Assert.Equal("Pixel Window · 置顶 · 15 FPS · 雨声 · 穿透 · 播放中", icon.Text);
    Assert.Same(Get<Icon>(host, "passthroughIcon"), icon.Icon);

    // Neither content changes anything: the pin check and the passthrough icon from the previous
    // state remain.
    foreach (string ignored in new[] { "0|60|0|0", "0|30|0" }) {
      File.WriteAllText(state, ignored);
      Call(host, "RefreshState");
      Assert.True(pin.Checked);
      Assert.Same(Get<Icon>(host, "passthroughIcon"), icon.Icon);
    }

    // A four-field state with zeros clears pin, enables all five weather choices and returns to
    // the normal icon.
    File.WriteAllText(state, "0|30|0|0");
    Call(host, "RefreshState");
    Assert.False(pin.Checked);
    Assert.Equal(new[] { true, true, true, true, true }, unlocked());
    Assert.Equal("Pixel Window · 30 FPS", icon.Text);
    Assert.Same(Get<Icon>(host, "normalIcon"), icon.Icon);
  }

  [Fact]
  public void ArtComesFromTheFilesBesideTheExe() {
    Assert.Equal(new Size(16, 16), Get<ToolStripMenuItem>(host, "pinItem").Image.Size);
    Assert.NotSame(SystemIcons.Application, Get<Icon>(host, "normalIcon"));
    Assert.NotSame(Get<Icon>(host, "normalIcon"), Get<Icon>(host, "passthroughIcon"));

    // Each name takes its own cell of the sheet, in the order of SheetOrder.
    var sheet = new Bitmap(320, 16);
    // Red encodes the cell index: x / 16 for x from 256 to 271 is 16, so a red value of 16 means
    // the seventeenth cell.
    for (int x = 0; x < 320; x++) sheet.SetPixel(x, 8, Color.FromArgb(255, x / 16, 0, 0));
    Set(host, "sheet", sheet);
    // The fps30 image must be cut from the cell starting at x = 256; license has no image and
    // returns null.
    Assert.Equal(16, ((Bitmap)Call(host, "Ico", "fps30")).GetPixel(0, 8).R);
    Assert.Null(Call(host, "Ico", "license"));
  }

  [Fact]
  public void TheMenuIsDrawnDark() {
    var renderer = Get<NotifyIcon>(host, "icon").ContextMenuStrip.Renderer;
    var fps = Get<ToolStripMenuItem>(host, "fpsItem");
    // Submenus share the strip's renderer, so one renderer instance draws the whole menu.
    Assert.Same(renderer, fps.DropDown.Renderer);
    var picture = new Bitmap(16, 16);
    var whole = new Rectangle(0, 0, 16, 16);
    using (var g = Graphics.FromImage(picture)) {
      renderer.DrawToolStripBackground(new ToolStripRenderEventArgs(g, fps.DropDown));
      Assert.Equal(Color.FromArgb(23, 37, 45).ToArgb(), picture.GetPixel(0, 0).ToArgb());
      renderer.DrawItemCheck(new ToolStripItemImageRenderEventArgs(g, fps, whole));
      // All 256 pixels are scanned, since only some of them carry the check mark colour.
      Assert.Contains(Enumerable.Range(0, 256).Select(p => picture.GetPixel(p % 16, p / 16).ToArgb()),
        c => c == Color.FromArgb(232, 216, 183).ToArgb());

      var dim = new ToolStripMenuItem("x") { Enabled = false };
      var text = new ToolStripItemTextRenderEventArgs(g, dim, "x", whole, Color.White, fps.Font, TextFormatFlags.Default);
      renderer.DrawItemText(text);
      // DrawItemText replaces the colour on the event args for disabled items, and the test reads
      // it back from there.
      Assert.Equal(Color.FromArgb(111, 127, 118), text.TextColor);
      var arrow = new ToolStripArrowRenderEventArgs(g, fps, whole, Color.Black, ArrowDirection.Right);
      renderer.DrawArrow(arrow);
      Assert.Equal(Color.FromArgb(213, 222, 206), arrow.ArrowColor);
    }
  }
}
