/*
 * Runs a Windows tray icon alongside another process, given that process's id and a shared folder,
 * and talks to it only through files in that folder. The other process writes a pipe-separated
 * tray-state file and an optional tray-hidden marker. This side writes heartbeat ticks, a
 * hotkey-status file and one .cmd file per menu command. A 750 ms timer polls all of this: it ends
 * the tray once the parent exits, keeps the heartbeat fresh, hides the parent's main window while
 * the marker exists, and mirrors the state into menu checks, enabled weather choices, the icon and
 * its tooltip. The menu, the 16-pixel icon cells and the dark renderer are built once in the
 * constructor, and ExitThreadCore shows any hidden window again before disposing what was created.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Warm woodland night palette.
static class Palette {
  /// <summary>
  /// Shared by TrayHost and the DarkTable and DarkRenderer classes, so the menu surface, text,
  /// hover and check colours come from one place.
  /// </summary>
  public static readonly Color Bg = Color.FromArgb(23, 37, 45);
  public static readonly Color Hover = Color.FromArgb(41, 64, 73);
  public static readonly Color Fore = Color.FromArgb(213, 222, 206);
  public static readonly Color Dim = Color.FromArgb(111, 127, 118);
  public static readonly Color Gold = Color.FromArgb(232, 216, 183);
  public static readonly Color Danger = Color.FromArgb(224, 122, 106);
  public static readonly Color Edge = Color.FromArgb(58, 79, 87);
}

/// <summary>
/// As the ApplicationContext passed to Application.Run, it keeps the message loop alive until
/// ExitThread is called. The Quit item only sends a command, so the tray ends when the timer sees
/// the parent exit or a tick throws.
/// </summary>
class TrayHost : ApplicationContext {
  // Row order of the icon sheet (16px cells).
  static readonly string[] SheetOrder = {
    "restore", "hide", "passthrough", "pin", "fps", "rain", "media",
    "ambience", "weather", "size", "quit",
    "auto", "clear", "snow", "sakura", "fps15", "fps30",
    "size1", "size2", "size3",
  };
  /// <summary>
  /// Index-aligned with weatherChoices and compared with state field 7 to pick the checked choice.
  /// Index 0 is the auto entry, whose command is weather-auto rather than built from this key.
  /// </summary>
  static readonly string[] WeatherKeys = { "", "rain", "clear", "snow", "sakura" };
  /// <summary>
  /// Minimum day count from state field 9 for each weather choice. For example, at day 3 Auto,
  /// Rain, Clear and Snow are enabled and Sakura, at 5, is not.
  /// </summary>
  static readonly int[] WeatherUnlockDay = { 0, 1, 2, 3, 5 };

  NotifyIcon icon;
  System.Windows.Forms.Timer timer;
  Process parent;
  string folder;
  HotkeyWindow keys;
  ToolStripMenuItem restoreItem;
  ToolStripMenuItem hideItem;
  ToolStripMenuItem pinItem;
  ToolStripMenuItem fpsItem;
  ToolStripMenuItem rainItem;
  ToolStripMenuItem lockItem;
  ToolStripMenuItem mediaItem;
  ToolStripMenuItem ambienceItem;
  ToolStripMenuItem weatherItem;
  ToolStripMenuItem sizeItem;
  ToolStripMenuItem quitItem;
  /// <summary>
  /// These lengths drive the constructor loops, so each label and icon array there must have at
  /// least as many entries.
  /// </summary>
  ToolStripMenuItem[] ambienceChoices = new ToolStripMenuItem[4];
  ToolStripMenuItem[] sizeChoices = new ToolStripMenuItem[3];
  ToolStripMenuItem[] weatherChoices = new ToolStripMenuItem[5];
  DarkRenderer renderer;
  Bitmap sheet;
  Icon normalIcon;
  Icon passthroughIcon;
  /// <summary>
  /// Starts false to match normalIcon, which the constructor sets. RefreshState swaps the icon only
  /// when the reported pass-through flag differs from this.
  /// </summary>
  bool passthroughShown;
  /// <summary>
  /// MinValue makes the three-second check pass until a heartbeat write succeeds, so a failed write
  /// is retried on every tick.
  /// </summary>
  DateTime lastHeartbeat = DateTime.MinValue;
  /// <summary>
  /// Non-zero only while this process has hidden the parent's window. Restore and ExitThreadCore
  /// use it to show that window again.
  /// </summary>
  IntPtr hiddenWindow = IntPtr.Zero;
  /// <summary>
  /// Every cell cloned by Ico goes here so ExitThreadCore can dispose it.
  /// </summary>
  System.Collections.Generic.List<Image> owned = new System.Collections.Generic.List<Image>();

  [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int command);
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

  public TrayHost(int pid, string path) {
    // Throws if no process has this id. The exception leaves the constructor and is swallowed in
    // Main, so no tray appears.
    parent = Process.GetProcessById(pid);
    folder = path;
    Directory.CreateDirectory(folder);
    // Created before the menu because keys.Registered chooses the restore label, the unavailable
    // notice and the hotkey-status text.
    keys = new HotkeyWindow(() => Restore());
    // Must run before any Make call, since Make reads item images from the sheet. The renderer
    // must likewise exist before the first StyleDrop.
    LoadArt();
    renderer = new DarkRenderer();

    var menu = new ContextMenuStrip();
    StyleDrop(menu);

    restoreItem = Make("显示并恢复操作",
      keys.Registered ? "Restore · Ctrl+Alt+P" : "Restore · double-click tray",
      "restore", "");
    // Wired here rather than through Make's command, because Restore also deletes the marker and
    // re-shows the window before sending restore.
    restoreItem.Click += delegate { Restore(); };
    menu.Items.Add(restoreItem);
    if (!keys.Registered) {
      var notice = Make("快捷键不可用", "Shortcut unavailable", "", "");
      notice.Enabled = false;
      menu.Items.Add(notice);
    }
    File.WriteAllText(Path.Combine(folder, "hotkey-status"),
      keys.Registered ? "available" : "unavailable");

    hideItem = Make("隐藏窗口", "Hide", "hide", "hide");
    menu.Items.Add(hideItem);
    lockItem = Make("鼠标穿透", "Click-through", "passthrough", "passthrough");
    menu.Items.Add(lockItem);
    menu.Items.Add(new ToolStripSeparator());

    pinItem = Make("窗口置顶", "Always on top", "pin", "pin");
    menu.Items.Add(pinItem);
    // Items with an empty command only open their drop-down. RefreshState rewrites this label with
    // the reported rate.
    fpsItem = Make("帧率 · 30 FPS", "Frame rate", "fps", "");
    fpsItem.DropDownItems.Add(Make("15 FPS 节能", "Eco", "fps15", "fps-15"));
    fpsItem.DropDownItems.Add(Make("30 FPS 标准", "Normal", "fps30", "fps-30"));
    StyleDrop(fpsItem.DropDown);
    menu.Items.Add(fpsItem);
    rainItem = Make("雨声", "Rain sound", "rain", "rain");
    menu.Items.Add(rainItem);
    mediaItem = Make("歌曲信息", "Now playing", "media", "media");
    menu.Items.Add(mediaItem);

    // Time-of-day habitat override; the top option returns it to real clocks.
    ambienceItem = Make("昼夜模式", "Time of day", "ambience", "");
    string[] cnAmbience = { "自动（按作息）", "白天", "黄昏", "夜晚" };
    string[] enAmbience = { "Auto by clock", "Day", "Evening", "Night" };
    string[] ambienceIcons = { "auto", "clear", "ambience", "size" };
    // Index i is both the command suffix ambience-i and the number expected in state field 5.
    for (int i = 0; i < ambienceChoices.Length; i++) {
      ambienceChoices[i] = Make(cnAmbience[i], enAmbience[i], ambienceIcons[i], "ambience-" + i);
      ambienceItem.DropDownItems.Add(ambienceChoices[i]);
    }
    StyleDrop(ambienceItem.DropDown);
    menu.Items.Add(ambienceItem);

    // Persistent weather modes.
    weatherItem = Make("窗景天气", "Weather", "weather", "");
    string[] cnWeather = { "自动（按季节）", "下雨", "晴天", "落雪", "樱花" };
    string[] enWeather = { "Auto by season", "Rain", "Clear", "Snow", "Sakura" };
    string[] weatherIcons = { "auto", "rain", "clear", "snow", "sakura" };
    for (int i = 0; i < weatherChoices.Length; i++) {
      // Auto sends weather-auto, while the other choices send their WeatherKeys value, for example
      // weather-snow.
      string cmd = i == 0 ? "weather-auto" : "weather-" + WeatherKeys[i];
      weatherChoices[i] = Make(cnWeather[i], enWeather[i], weatherIcons[i], cmd);
      weatherItem.DropDownItems.Add(weatherChoices[i]);
    }
    StyleDrop(weatherItem.DropDown);
    menu.Items.Add(weatherItem);

    sizeItem = Make("窗口大小", "Size", "size", "");
    string[] cnSizes = { "1x 标准", "2x 放大", "3x 最大" };
    string[] enSizes = { "1x", "2x", "3x" };
    for (int i = 0; i < sizeChoices.Length; i++) {
      // Sizes are 1-based in commands and in state field 6, so choice 0 sends size-1.
      sizeChoices[i] = Make(cnSizes[i], enSizes[i], "size" + (i + 1), "size-" + (i + 1));
      sizeItem.DropDownItems.Add(sizeChoices[i]);
    }
    StyleDrop(sizeItem.DropDown);
    menu.Items.Add(sizeItem);
    // An empty English text means Make sets no shortcut hint. The item reuses the restore icon and
    // sends license.
    menu.Items.Add(Make("购买 / 激活完整版", "", "restore", "license"));

    menu.Items.Add(new ToolStripSeparator());
    quitItem = Make("退出", "Quit", "quit", "quit");
    quitItem.ForeColor = Palette.Danger;
    menu.Items.Add(quitItem);
    // Refreshing on opening makes the checks current even if the menu opens between timer ticks.
    menu.Opening += delegate { RefreshState(); };

    icon = new NotifyIcon();
    icon.Icon = normalIcon;
    icon.Text = "Pixel Window · 双击恢复操作";
    icon.ContextMenuStrip = menu;
    icon.DoubleClick += delegate { Restore(); };
    icon.Visible = true;

    timer = new System.Windows.Forms.Timer();
    timer.Interval = 750;
    // Any exception in a tick, for example from reading HasExited, ends the tray the same way as
    // the parent exiting.
    timer.Tick += delegate {
      try {
        if (parent.HasExited) { ExitThread(); return; }
        if ((DateTime.UtcNow - lastHeartbeat).TotalSeconds >= 3) Touch();
        SyncTrayHidden();
        RefreshState();
      } catch { ExitThread(); }
    };
    timer.Start();
    Touch();
  }

  /// <summary>
  /// Prefers tray-icons-cozy.png over tray-icons.png when both exist. A missing or unreadable sheet
  /// leaves sheet null, so every item is built without an image. The pass-through icon falls back
  /// to the normal one, and then swapping shows no visible change.
  /// </summary>
  void LoadArt() {
    string dir = AppDomain.CurrentDomain.BaseDirectory;
    // A cozy-family icon packaging draws its chrome from its own sheet,
    // so the tray matches the window it came with.
    try {
      string chosen = Path.Combine(dir, "tray-icons.png");
      string cozySheet = Path.Combine(dir, "tray-icons-cozy.png");
      if (File.Exists(cozySheet)) chosen = cozySheet;
      if (File.Exists(chosen)) sheet = new Bitmap(chosen);
    } catch { sheet = null; }
    try {
      string normalPath = Path.Combine(dir, "pixel-window.ico");
      string passthroughPath = Path.Combine(dir, "pixel-window-passthrough.ico");
      normalIcon = File.Exists(normalPath) ? new Icon(normalPath) : SystemIcons.Application;
      passthroughIcon = File.Exists(passthroughPath) ? new Icon(passthroughPath) : normalIcon;
    } catch {
      normalIcon = SystemIcons.Application;
      passthroughIcon = normalIcon;
    }
  }

  /// <summary>
  /// Cells sit side by side along the top row, so the x offset is the SheetOrder index times 16;
  /// fps at index 4 is cut from x = 64. Unknown names, including the empty string, give null. Each
  /// call clones a fresh bitmap even for a repeated name.
  /// </summary>
  Image Ico(string name) {
    if (sheet == null) return null;
    int col = Array.IndexOf(SheetOrder, name);
    if (col < 0) return null;
    try {
      Bitmap cell = sheet.Clone(new Rectangle(col * 16, 0, 16, 16),
                                PixelFormat.Format32bppArgb);
      owned.Add(cell);
      return cell;
    } catch { return null; }
  }

  /// <summary>
  /// Only the Chinese text is shown. The English text matters only when it contains Ctrl+Alt+P,
  /// which then appears as the shortcut hint.
  /// </summary>
  ToolStripMenuItem Make(string zh, string en, string iconName, string command) {
    var item = new ToolStripMenuItem(zh);
    item.ShortcutKeyDisplayString = en.Contains("Ctrl+Alt+P") ? "Ctrl+Alt+P" : "";
    item.ForeColor = Palette.Fore;
    Image img = Ico(iconName);
    if (img != null) {
      item.Image = img;
      item.ImageScaling = ToolStripItemImageScaling.None;
    }
    // An empty command leaves the item without a click handler.
    if (command.Length > 0) item.Click += delegate { Send(command); };
    return item;
  }

  /// <summary>
  /// Applied to the root menu and to each submenu. A 16x16 image size matches the sheet cells, so
  /// images are not rescaled, and both margins are shown so checks and images each have room.
  /// </summary>
  void StyleDrop(ToolStripDropDown drop) {
    drop.Renderer = renderer;
    drop.BackColor = Palette.Bg;
    drop.ForeColor = Palette.Fore;
    drop.ImageScalingSize = new Size(16, 16);
    var dropMenu = drop as ToolStripDropDownMenu;
    if (dropMenu != null) {
      dropMenu.ShowCheckMargin = true;
      dropMenu.ShowImageMargin = true;
    }
  }

  // While the tray-hidden marker exists, hide the parent's main window and
  // remember it so it can be shown again on restore or exit.
  void SyncTrayHidden() {
    // Only hides and never shows again: re-showing is left to Restore and ExitThreadCore. If the
    // parent has no main window handle yet, the next tick tries again.
    bool hidden = File.Exists(Path.Combine(folder, "tray-hidden"));
    if (hiddenWindow == IntPtr.Zero && hidden) {
      // Process caches MainWindowHandle, so Refresh is needed to read the current handle.
      parent.Refresh();
      IntPtr hwnd = parent.MainWindowHandle;
      if (hwnd != IntPtr.Zero) {
        ShowWindow(hwnd, 0);
        hiddenWindow = hwnd;
      }
    }
  }

  void Restore() {
    // The marker goes first because, once hiddenWindow is cleared, a marker that still existed
    // would make the next tick hide the window again.
    try { File.Delete(Path.Combine(folder, "tray-hidden")); } catch {}
    if (hiddenWindow != IntPtr.Zero) {
      ShowWindow(hiddenWindow, 5);
      hiddenWindow = IntPtr.Zero;
    }
    Send("restore");
  }

  /// <summary>
  /// Writes the current UTC tick count. A failure leaves lastHeartbeat unchanged, so the timer
  /// retries on the next tick.
  /// </summary>
  void Touch() {
    try {
      File.WriteAllText(Path.Combine(folder, "heartbeat"),
        DateTime.UtcNow.Ticks.ToString());
      lastHeartbeat = DateTime.UtcNow;
    } catch {}
  }

  static int ParseInt(string text, int fallback) {
    int value;
    return int.TryParse(text, out value) ? value : fallback;
  }

  /// <summary>
  /// Needs at least four fields, which RefreshState checks first. For 1|30|0|1|1 it appends the
  /// pinned, 30 FPS, pass-through and playing parts. The result is cut to 63 characters, the
  /// NotifyIcon text limit.
  /// </summary>
  static string StatusText(string[] v) {
    string s = "Pixel Window";
    if (v[0] == "1") s += " · 置顶";
    s += " · " + v[1] + " FPS";
    if (v[2] == "1") s += " · 雨声";
    if (v[3] == "1") s += " · 穿透";
    if (v.Length > 4 && v[4] == "1") s += " · 播放中";
    if (s.Length > 63) s = s.Substring(0, 63);
    return s;
  }

  void RefreshState() {
    try {
      string[] values = File.ReadAllText(Path.Combine(folder, "tray-state"))
        .Split('|');
      // pin|fps|rain|lock|media|ambience|size|weather|...
      if (values.Length < 4 || (values[1] != "15" && values[1] != "30")) return;
      pinItem.Checked = values[0] == "1";
      fpsItem.Text = "帧率 · " + values[1] + " FPS";
      rainItem.Checked = values[2] == "1";
      lockItem.Checked = values[3] == "1";
      mediaItem.Checked = values.Length > 4 && values[4] == "1";
      if (values.Length > 5) {
        // Defaults of -1 here and 0 for size check no choice when the field does not parse.
        int current = ParseInt(values[5], -1);
        for (int i = 0; i < ambienceChoices.Length; i++)
          ambienceChoices[i].Checked = (i == current);
      }
      if (values.Length > 6) {
        int current = ParseInt(values[6], 0);
        for (int i = 0; i < sizeChoices.Length; i++)
          sizeChoices[i].Checked = (i + 1 == current);
      }
      if (values.Length > 7) {
        for (int i = 0; i < weatherChoices.Length; i++)
          weatherChoices[i].Checked = (WeatherKeys[i] == values[7]);
      }
      // Enable each weather choice once the day count at index 9 reaches its
      // unlock day.
      int unlockIndex = values.Length > 9 ? ParseInt(values[9], 999) : 999;
      // A missing or unparsable field 9 gives 999, so every choice is enabled. A negative day
      // enables none, and day 0 enables only Auto.
      for (int i = 0; i < weatherChoices.Length; i++)
        weatherChoices[i].Enabled = unlockIndex >= WeatherUnlockDay[i];
      bool passthrough = values[3] == "1";
      if (passthrough != passthroughShown) {
        icon.Icon = passthrough ? passthroughIcon : normalIcon;
        passthroughShown = passthrough;
      }
      icon.Text = StatusText(values);
    } catch {}
  }

  /// <summary>
  /// Each command gets its own file named from UTC ticks and a GUID, so names do not collide. It is
  /// written as .tmp and then renamed, so the .cmd file appears only once its text is complete.
  /// Failures drop the command silently.
  /// </summary>
  void Send(string command) {
    try {
      string id = DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N");
      string temporary = Path.Combine(folder, id + ".tmp");
      string final = Path.Combine(folder, id + ".cmd");
      File.WriteAllText(temporary, command);
      File.Move(temporary, final);
    } catch {}
  }

  /// <summary>
  /// Shows the hidden window first so the parent is not left invisible. The stock application icon
  /// is never disposed, and the pass-through icon is disposed only when it is a separate object, so
  /// nothing is disposed twice.
  /// </summary>
  protected override void ExitThreadCore() {
    if (hiddenWindow != IntPtr.Zero) ShowWindow(hiddenWindow, 5);
    timer.Stop();
    icon.Visible = false;
    icon.Dispose();
    keys.Dispose();
    foreach (var image in owned) image.Dispose();
    owned.Clear();
    if (sheet != null) sheet.Dispose();
    if (normalIcon != null && normalIcon != SystemIcons.Application) normalIcon.Dispose();
    if (passthroughIcon != null && passthroughIcon != normalIcon) passthroughIcon.Dispose();
    base.ExitThreadCore();
  }

  [STAThread]
  static void Main(string[] args) {
    // Expects exactly a process id and a folder; anything else ends the process at once.
    if (args.Length != 2) return;
    try { SetProcessDPIAware(); } catch {}
    try {
      Application.EnableVisualStyles();
      // A bad id from int.Parse, like any constructor failure, is swallowed and the process ends.
      Application.Run(new TrayHost(int.Parse(args[0]), args[1]));
    } catch {}
  }
}

// Warm dark chrome for the tray context menu:
// surface #17252D, separators #3A4F57, text #D5DECE.
class DarkTable : ProfessionalColorTable {
  /// <summary>
  /// Begin, middle and end of each gradient share one colour, so every surface paints flat.
  /// </summary>
  public override Color ToolStripDropDownBackground { get { return Palette.Bg; } }
  public override Color ImageMarginGradientBegin { get { return Palette.Bg; } }
  public override Color ImageMarginGradientMiddle { get { return Palette.Bg; } }
  public override Color ImageMarginGradientEnd { get { return Palette.Bg; } }
  public override Color ImageMarginRevealedGradientBegin { get { return Palette.Bg; } }
  public override Color ImageMarginRevealedGradientMiddle { get { return Palette.Bg; } }
  public override Color ImageMarginRevealedGradientEnd { get { return Palette.Bg; } }
  public override Color MenuBorder { get { return Palette.Edge; } }
  public override Color ToolStripBorder { get { return Palette.Edge; } }
  public override Color MenuItemBorder { get { return Palette.Edge; } }
  public override Color MenuItemSelected { get { return Palette.Hover; } }
  public override Color MenuItemSelectedGradientBegin { get { return Palette.Hover; } }
  public override Color MenuItemSelectedGradientEnd { get { return Palette.Hover; } }
  public override Color MenuStripGradientBegin { get { return Palette.Bg; } }
  public override Color MenuStripGradientEnd { get { return Palette.Bg; } }
  public override Color SeparatorDark { get { return Palette.Edge; } }
  public override Color SeparatorLight { get { return Palette.Edge; } }
  public override Color CheckBackground { get { return Palette.Bg; } }
  public override Color CheckSelectedBackground { get { return Palette.Hover; } }
  public override Color CheckPressedBackground { get { return Palette.Hover; } }
  public override Color RaftingContainerGradientBegin { get { return Palette.Bg; } }
  public override Color RaftingContainerGradientEnd { get { return Palette.Bg; } }
  public override Color ToolStripGradientBegin { get { return Palette.Bg; } }
  public override Color ToolStripGradientMiddle { get { return Palette.Bg; } }
  public override Color ToolStripGradientEnd { get { return Palette.Bg; } }
  public override Color StatusStripGradientBegin { get { return Palette.Bg; } }
  public override Color StatusStripGradientEnd { get { return Palette.Bg; } }
  // Toolstrip buttons.
  public override Color ButtonSelectedBorder { get { return Palette.Edge; } }
  public override Color ButtonSelectedGradientBegin { get { return Palette.Hover; } }
  public override Color ButtonSelectedGradientMiddle { get { return Palette.Hover; } }
  public override Color ButtonSelectedGradientEnd { get { return Palette.Hover; } }
  public override Color ButtonSelectedHighlight { get { return Palette.Hover; } }
}

class DarkRenderer : ToolStripProfessionalRenderer {
  public DarkRenderer() : base(new DarkTable()) { }

  /// <summary>
  /// Disabled items, such as the shortcut notice and locked weather choices, are drawn in
  /// Palette.Dim.
  /// </summary>
  protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
    // Disabled items read as dim text instead of letterpress engraving.
    if (e.Item != null && !e.Item.Enabled) e.TextColor = Palette.Dim;
    base.OnRenderItemText(e);
  }

  /// <summary>
  /// The base method is not called, so no default check box is painted. For a 16x16 rectangle at
  /// the origin, the mark runs through (1, 8), (5.33, 12) and (15, 3).
  /// </summary>
  protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
    // A gold check on the dark ground instead of the default grey box.
    Rectangle r = e.ImageRectangle;
    if (r.Width <= 0) return;
    using (var pen = new Pen(Palette.Gold, 2f)) {
      PointF[] mark = {
        new PointF(r.Left + 1, r.Top + r.Height / 2f),
        new PointF(r.Left + r.Width / 3f, r.Bottom - 4f),
        new PointF(r.Right - 1, r.Top + 3f),
      };
      e.Graphics.DrawLines(pen, mark);
    }
  }

  protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
    e.ArrowColor = Palette.Fore;
    base.OnRenderArrow(e);
  }
}

/// <summary>
/// An invisible native window whose handle receives the hotkey message and calls the restore
/// action.
/// </summary>
class HotkeyWindow : NativeWindow, IDisposable {
  Action restore;
  public bool Registered { get; private set; }

  [DllImport("user32.dll")]
  static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
  [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);

  public HotkeyWindow(Action action) {
    restore = action;
    CreateHandle(new CreateParams { Caption = "" });
    // Registers id 1 with Alt, Ctrl and no-repeat modifiers on the P key. It returns false when
    // the combination is already taken, and the menu then offers double-click instead.
    Registered = RegisterHotKey(Handle, 1, 0x0001 | 0x0002 | 0x4000, (uint)'P');
  }

  protected override void WndProc(ref Message m) {
    // 0x0312 is WM_HOTKEY. Only id 1 is registered, so any such message means Ctrl+Alt+P.
    if (m.Msg == 0x0312) restore();
    base.WndProc(ref m);
  }

  /// <summary>
  /// Unregisters only when registration succeeded, then destroys the handle.
  /// </summary>
  public void Dispose() {
    if (Registered) UnregisterHotKey(Handle, 1);
    DestroyHandle();
  }
}
