/*
 * Builds a developer window that lists the actions in the bundled actions.json, plays each one
 * through the injected run callback, and records a pass or fail verdict with an optional note.
 * Each verdict is stored in an in-memory dictionary and written to verdicts.json in the app store
 * folder before the injected verdict callback is awaited; that callback's boolean only chooses the
 * status wording. Render rebuilds the tab rows and the whole list from the current device,
 * dimension and verdict dictionary, and each tab click or submission calls it again. An optional
 * motion tracker updates a HUD line while the window is open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenvoLia.Core.Motion;
using FenvoLia.App.Platform;
using FenvoLia.Core;
using FenvoLia.Core.L10n;
using System.Text.Json;

namespace FenvoLia.App.Desk;

/// <summary>开发窗：读打进包的 `actions.json`；点「演一遍」演动作，点「行/不行」把结果记在本机并发给开发服务端（带机型和本机 build）。</summary>
sealed class DevActionsWindow : Window
{
    /// <summary>
    /// Every brush goes through Hex, so each is frozen; Calm, OnInk and Field hold the same colour.
    /// </summary>
    static readonly Brush Calm = Hex(0xFF, 0xF4, 0xE0), Ink = Hex(0x1C, 0x17, 0x14), Ink2 = Hex(0x5C, 0x4A, 0x3A),
                          Cocoa = Hex(0x6E, 0x4F, 0x38), OnInk = Hex(0xFF, 0xF4, 0xE0), Done = Hex(0xA8, 0xE0, 0xC0), Field = Hex(0xFF, 0xF4, 0xE0);
    static readonly FontFamily Font = new("Microsoft YaHei UI, Segoe UI");

    /// <summary>
    /// Receives a command string, either a fixed one such as "uihop" or an action's Win value; this
    /// window never reads a result from it.
    /// </summary>
    readonly Action<string> _run;
    /// <summary>
    /// Called with action id, platform name, build mark, ok flag and trimmed note; a false result
    /// leaves the verdict stored locally and only changes the status message.
    /// </summary>
    readonly Func<string, string, string, bool, string?, Task<bool>> _verdict;
    readonly ActionCatalog _cat;
    readonly StackPanel _list, _sectionTabs, _actionsRoot, _scenesHost, _deviceTabs, _tabs;
    readonly TextBlock _status, _motionHud;
    readonly MotionDebugTracker? _motionDebug;
    readonly string _build, _localPath;
    /// <summary>
    /// Keyed by Key(a), so one action can hold a separate verdict for each device tab.
    /// </summary>
    Dictionary<string, LocalVerdict> _local = new();
    /// <summary>
    /// _dimension picks how GroupBy buckets the list; the "版本" dimension is only offered while
    /// _device is "电脑".
    /// </summary>
    string _dimension = "分类", _device = "电脑";  // device：电脑 / iPhone / 手表
    bool _showScenes;                               // 顶栏：动作清单｜场景测试

    public DevActionsWindow(
        Action<string> run,
        Func<string, string, string, bool, string?, Task<bool>> verdict,
        MotionDebugTracker? motionDebug = null)
    {
        _run = run; _verdict = verdict; _motionDebug = motionDebug; _build = BuildMark();
        Title = "动作清单"; Width = 640; Height = 820; Background = Calm;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centres the window on the active work area once its real size is known, clamped so it
        // never starts above or left of the area: a 1920-wide area at Left 0 with a 640-wide
        // window gives Left 640, while a 2000-wide window would give -40 and is clamped to 0.
        Loaded += ((_, _) =>
        {
            var a = Screens.ActiveWorkArea(Screens.Scale(this));
            var ww = ActualWidth > 0 ? ActualWidth : Width;
            var hh = ActualHeight > 0 ? ActualHeight : Height;
            Left = Math.Max(a.Left, Math.Round(a.Left + (a.Width - ww) * 0.5));
            Top = Math.Max(a.Top, Math.Round(a.Top + (a.Height - hh) * 0.5));
        });
        _localPath = Path.Combine(AppStore.Dir, "verdicts.json");
        // A missing file, unreadable file or bad JSON is swallowed and leaves the empty
        // dictionary; a file that deserializes to null also falls back to an empty one.
        try { _local = JsonSerializer.Deserialize<Dictionary<string, LocalVerdict>>(File.ReadAllText(_localPath)) ?? new Dictionary<string, LocalVerdict>(); }
        catch { }

        _list = new StackPanel();
        _sectionTabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        _actionsRoot = new StackPanel();
        _scenesHost = new StackPanel();
        _deviceTabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        _tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 8) };
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        panel.Children.Add(Text("开发调试", 28, FontWeights.Heavy));
        panel.Children.Add(Text($"点「演一遍」或「开始」验证 77 表现，看完点「行」或「不行」。Mac 读同一份清单。版本 {_build}", 13, FontWeights.SemiBold, Ink2, new Thickness(0, 4, 0, 4)));
        panel.Children.Add(_sectionTabs);
        // _status exists before the catalog is parsed, so a parse failure can be written into it;
        // Render never clears it, so the message survives redraws.
        _status = Text("", 13, FontWeights.SemiBold, Ink2, new Thickness(0, 0, 0, 4));
        var snap = _motionDebug?.Latest;
        _motionHud = Text(snap is not null ? $"动作 HUD：{snap.SummaryLine()}" :
            "动作 HUD：等待下一次跳跃", 12, FontWeights.SemiBold, Ink2, new Thickness(0, 0, 0, 6));
        // The handler is removed on Closed so the tracker stops calling into a closed window.
        if (_motionDebug is { })
        {
            _motionDebug.Updated += OnMotionDebugForWin;
            Closed += (_, _) => _motionDebug.Updated -= OnMotionDebugForWin;
        }
        // The negative left margin cancels the 8-unit left margin every Pill carries, so the first
        // pill lines up with the text above.
        var sub = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-8, 4, 0, 6) };
        sub.Children.Add(Pill("万物皆可跳", Cocoa, OnInk, () => { _run("uihop"); _status.Text = "刚才演：万物皆可跳（UI + 文字行连跳）"; }));
        sub.Children.Add(Pill(WinL10n.Get("dev.action.uihop.nearby"), Cocoa, OnInk, () => { _run("uihop.nearby"); _status.Text = "刚才演：" + WinL10n.Get("dev.action.uihop.nearby"); }));
        sub.Children.Add(Pill(WinL10n.Get("dev.action.uihop.down"), Cocoa, OnInk, () => { _run("uihop.down"); _status.Text = "刚才演：" + WinL10n.Get("dev.action.uihop.down"); }));
        sub.Children.Add(Pill("推桌面图标", Cocoa, OnInk, () => { _run("iconpush"); _status.Text = "刚才演：推桌面图标再弹回原位"; }));
        sub.Children.Add(Pill("进度条盯梢", Cocoa, OnInk, () => { _run("progresswatch"); _status.Text = "刚才演：盯着进度条追着拍"; }));
        sub.Children.Add(Pill("听声惊起", Cocoa, OnInk, () => { _run("audioreact"); _status.Text = "刚才演：听见巨响飞机耳反应"; }));
        sub.Children.Add(Pill("拍任务栏图标", Cocoa, OnInk, () => { _run("taskbarpatrol"); _status.Text = "刚才演：任务栏巡逻拍图标"; }));
        sub.Children.Add(Pill("晃窗甩落生气", Field, Ink, () => { _run("winshake"); _status.Text = "刚才演：晃窗口甩下 + 背身生气"; }));
        sub.Children.Add(Pill("爬架换层", Field, Ink, () => { _run("perchhop"); _status.Text = "刚才演：爬架换层"; }));
        sub.Children.Add(Pill("玩剑麻球", Field, Ink, () => { _run("treeball"); _status.Text = "刚才演：玩剑麻球"; }));
        sub.Children.Add(Pill("拎起放下", Field, Ink, () => { _run("pick"); _status.Text = "刚才演：拎起 1.5 秒再放下"; }));
        sub.Children.Add(Pill("溜达", Field, Ink, () => { _run("stroll"); _status.Text = "刚才演：沿地面溜达"; }));
        sub.Children.Add(Pill("回家上爬架", Field, Ink, () => { _run("home"); _status.Text = "刚才演：回家上爬架"; }));
        _actionsRoot.Children.Add(sub);
        _actionsRoot.Children.Add(_status);
        _actionsRoot.Children.Add(_motionHud);
        _actionsRoot.Children.Add(_deviceTabs);
        _actionsRoot.Children.Add(_tabs);
        _actionsRoot.Children.Add(_list);
        panel.Children.Add(_actionsRoot);
        panel.Children.Add(_scenesHost);
        // If actions.json cannot be read or parsed, an empty catalog is used so Render still
        // works, and the exception message is shown in the status line.
        try { _cat = ActionCatalog.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "actions.json"))); }
        catch (Exception e) { _cat = new ActionCatalog(Array.Empty<CatalogCategory>()); _status.Text = "读不到 actions.json：" + e.Message; }
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Render();
    }

    public void SelectScenesTab(bool scenes)
    {
        _showScenes = false;
        Render();
    }

    /// <summary>
    /// Takes the eight characters after the first '+' in the entry assembly's informational
    /// version, or "dev" when there is no '+' or fewer than eight characters follow it. For
    /// "v+0123456789ab", i is 1 and the length 14 exceeds 9, so the mark is "windows 01234567";
    /// "v+abc" gives "windows dev".
    /// </summary>
    static string BuildMark()
    {
        var info = System.Reflection.Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        var i = info.IndexOf('+');
        var sha = i >= 0 && info.Length > i + 8 ? info[(i + 1)..(i + 9)] : "dev";
        return "windows " + sha;
    }

    /// <summary>
    /// Rebuilds every tab row and card from scratch, so controls from the previous pass, including
    /// unsaved note text, are discarded.
    /// </summary>
    void Render()
    {
        //  顶栏：Pill 按钮切 actionsRoot / scenesHost
        _sectionTabs.Children.Clear();
        _sectionTabs.Children.Add(Pill("动作清单", _showScenes ? Field : Cocoa, _showScenes ? Ink : OnInk, () => { _showScenes = false; Render(); }));
        _actionsRoot.Visibility = _showScenes ? Visibility.Collapsed : Visibility.Visible;
        _scenesHost.Visibility = _showScenes ? Visibility.Visible : Visibility.Collapsed;
        Title = _showScenes ? "场景测试" : "动作清单";
        // In the scenes section the device tabs, dimension tabs and list are left as they were,
        // since only their container is hidden.
        if (_showScenes) return;

        _deviceTabs.Children.Clear();
        foreach (var dev in ActionCatalog.DeviceTabs)
        {
            var on = dev == _device;
            // Leaving the computer tab while "版本" is selected resets the dimension to "分类",
            // because that tab is not drawn for other devices.
            _deviceTabs.Children.Add(Pill(dev, on ? Cocoa : Field, on ? OnInk : Ink,
                () => { _device = dev; if (dev != "电脑" && _dimension == "版本") _dimension = "分类"; Render(); }));
        }
        _tabs.Children.Clear();
        foreach (var d in ActionCatalog.Dimensions)
        {
            if (d == "版本" && _device != "电脑") continue;
            var on = d == _dimension;
            _tabs.Children.Add(Pill(d, on ? Cocoa : Field, on ? OnInk : Ink, () => { _dimension = d; Render(); }));
        }
        _list.Children.Clear();
        // Counts only actions whose On list includes the current device. With 10 such actions, 4
        // stored as ok and 1 as not ok, the header reads ok 4, not ok 1, unseen 5.
        var onDev = _cat.All.Where(a => a.On.Contains(_device)).ToList();
        var done = onDev.Count(a => _local.TryGetValue(Key(a), out var v) && v.Ok);
        var notOk = onDev.Count(a => _local.TryGetValue(Key(a), out var v) && !v.Ok);
        _list.Children.Add(Text($"{_device}共 {onDev.Count} 个：行 {done}，不行 {notOk}，没看 {onDev.Count - done - notOk}{(_device == "电脑" ? "" : "（手机 / 手表的动作在设备上看，这里只记行不行）")}",
            13, FontWeights.SemiBold, Ink2, new Thickness(0, 0, 0, 4)));
        // Each group comes back as a heading name and its actions for the current dimension and
        // device; empty or missing groups depend on GroupBy.
        foreach (var (name, items) in _cat.GroupBy(_dimension, _device))
        {
            _list.Children.Add(Text(name, 18, FontWeights.Heavy, Ink, new Thickness(0, 16, 0, 6)));
            foreach (var a in items) _list.Children.Add(Row(a));
        }
    }

    /// <summary>
    /// Builds one card: title and details, a play control, a note box with ok and not-ok buttons,
    /// and, when a verdict exists, a line with its time. The card turns green only when the stored
    /// verdict for this device is ok.
    /// </summary>
    UIElement Row(CatalogAction a)
    {
        var card = new Border
        {
            Background = _local.TryGetValue(Key(a), out var loc) && loc.Ok ? Done : Field,
            CornerRadius = new CornerRadius(22), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 4, 0, 4),
        };
        var col = new StackPanel();

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The two uihop variants take their titles from WinL10n instead of the catalog name.
        left.Children.Add(Text(a.Id switch { "uihop.nearby" => WinL10n.Get("dev.action.uihop.nearby"), "uihop.down" => WinL10n.Get("dev.action.uihop.down"), _ => a.Name }, 15, FontWeights.Bold));
        left.Children.Add(Text(a.Scene + " · " + a.When, 12, FontWeights.SemiBold, Ink2));
        // Joins only the non-empty details; a clip adds a "片：" prefix, and an explicit StoreMac
        // false adds a note, while a null Editions adds nothing.
        var info = string.Join(" · ", new[] { a.Place, a.Function, a.Trigger,
            a.Clip == null ? null : "片：" + a.Clip,
            a.Editions?.StoreMac == false ? "App Store 版 Mac 没有" : null, a.Page }.Where(s => !string.IsNullOrEmpty(s)));
        left.Children.Add(Text(info, 12, FontWeights.Normal, Ink2));
        top.Children.Add(left);
        // A play button appears only on the computer tab and only when the action has a Win
        // command; otherwise the Manual text, or a fixed fallback, is shown.
        UIElement exec = _device == "电脑" && a.Win is { } cmd
            ? Pill("演一遍", Cocoa, OnInk, () => { _run(cmd); _status.Text = "刚才演：" + a.Name; })
            : Text(a.Manual ?? "Windows 还没做", 12, FontWeights.SemiBold, Ink2, new Thickness(12, 0, 0, 0));
        Grid.SetColumn(exec, 1);
        top.Children.Add(exec);
        col.Children.Add(top);

        var verd = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        verd.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        verd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        verd.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var note = new TextBox
        {
            Text = loc?.Note ?? "", FontFamily = Font, FontSize = 13, Foreground = Ink, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(10, 6, 10, 6), MaxLength = 200, VerticalContentAlignment = VerticalAlignment.Center,
        };
        System.Windows.Automation.AutomationProperties.SetName(note, a.Name + " 备注");
        var noteWrap = new Border { Background = Calm, CornerRadius = new CornerRadius(12), Child = note };
        verd.Children.Add(noteWrap);
        // The button matching the stored verdict is highlighted; with no verdict both stay plain.
        // Each reads the note box at click time.
        var okBtn = Pill("行", loc is { Ok: true } ? Cocoa : Calm, loc is { Ok: true } ? OnInk : Ink, () => Submit(a, true, note.Text));
        var noBtn = Pill("不行", loc is { Ok: false } ? Cocoa : Calm, loc is { Ok: false } ? OnInk : Ink, () => Submit(a, false, note.Text));
        Grid.SetColumn(okBtn, 1); Grid.SetColumn(noBtn, 2);
        verd.Children.Add(okBtn); verd.Children.Add(noBtn);
        col.Children.Add(verd);

        // At is stored in UTC milliseconds and shown in local time as month-day hour:minute.
        if (loc is not null)
            col.Children.Add(Text($"上次：{(loc.Ok ? "行" : "不行")} · {DateTimeOffset.FromUnixTimeMilliseconds(loc.At).ToLocalTime():MM-dd HH:mm}", 11, FontWeights.SemiBold, Ink2, new Thickness(0, 4, 0, 0)));

        card.Child = col;
        return card;
    }

    /// <summary>
    /// Starts the submission without awaiting it; SubmitAsync catches its own exceptions so none
    /// escape the discarded task.
    /// </summary>
    private void Submit(CatalogAction a, bool ok, string? note) => _ = SubmitAsync(a, ok, note);

    private async Task SubmitAsync(CatalogAction a, bool ok, string? note)
    {
        try
        {
            // Blank or whitespace-only notes are stored as null, and other notes are trimmed.
            var trimmed = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
            _local[Key(a)] = new LocalVerdict(ok, trimmed, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The dictionary is saved before the network call, so a verdict survives even when
            // sending fails; a failed write is ignored.
            try { File.WriteAllText(_localPath, JsonSerializer.Serialize(_local)); } catch { }
            _status.Text = a.Name + "：" + (ok ? "行" : "不行") + "，正在发…";
            // Redraws right away so the card shows the new verdict before the send finishes.
            Render();
            // The device tab and build mark are read at the moment of sending.
            var sent = await _verdict(a.Id, Platform, _build, ok, trimmed);
            _status.Text = sent
                ? a.Name + "：" + (ok ? "行" : "不行") + "，已发到开发服务端"
                : a.Name + "：" + (ok ? "行" : "不行") + "，只记在本机（没连上服务端）";
        }
        catch (Exception e) { _status.Text = a.Name + "：提交失败（" + e.Message + "）"; }
    }

    /// <summary>
    /// Any device other than iPhone or the watch, including "电脑", is reported as "windows".
    /// </summary>
    string Platform => _device switch
    {
        "iPhone" => "iphone",
        "手表" => "watch",
        _ => "windows",
    };
    /// <summary>
    /// Computer verdicts use the bare id, and other devices prefix it, so "iphone:uihop" and
    /// "uihop" are separate entries.
    /// </summary>
    string Key(CatalogAction a) => _device == "电脑" ? a.Id : $"{Platform}:{a.Id}";

    static TextBlock Text(string t, double size, FontWeight weight, Brush? fg = null, Thickness? margin = null) =>
        new() { Text = t, FontSize = size, FontWeight = weight, Foreground = fg ?? Ink, FontFamily = Font, TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0) };
    /// <summary>
    /// Builds a rounded button from a code-made template holding a Border and a TextBlock, so the
    /// default button chrome and hover look are not used.
    /// </summary>
    static Button Pill(string label, Brush bg, Brush fg, Action click)
    {
        //  按下时压扁一点，松开或移开还原
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, bg);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(17));
        border.SetValue(Border.PaddingProperty, new Thickness(14, 0, 14, 0));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.TextProperty, label);
        text.SetValue(TextBlock.ForegroundProperty, fg);
        text.SetValue(TextBlock.FontSizeProperty, 13.0);
        text.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        text.SetValue(TextBlock.FontFamilyProperty, Font);
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(text);
        var squish = new ScaleTransform(1, 1);
        var pill = new Button
        {
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border },
            Height = 34,
            Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = squish,
        };
        System.Windows.Automation.AutomationProperties.SetName(pill, label);
        // Pressing widens the pill to 1.06 and flattens it to 0.90 around its centre; releasing or
        // leaving restores 1.
        pill.PreviewMouseLeftButtonDown += (_, _) => { squish.ScaleX = 1.06; squish.ScaleY = 0.90; };
        pill.PreviewMouseLeftButtonUp += (_, _) => { squish.ScaleX = 1; squish.ScaleY = 1; };
        pill.MouseLeave += (_, _) => { squish.ScaleX = 1; squish.ScaleY = 1; };
        // Click is raised by the standard Button on release, independently of the squish handlers.
        pill.Click += (_, _) => click();
        return pill;
    }
    /// <summary>
    /// Frozen brushes cannot be changed later and can be shared by every control that uses these
    /// static fields.
    /// </summary>
    static Brush Hex(byte r, byte g, byte b) { var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br; }

    /// <summary>
    /// Sets the HUD text through the window's dispatcher, so it is updated on the UI thread
    /// whichever thread raises Updated.
    /// </summary>
    void OnMotionDebugForWin(MotionDebugSnapshot snap) =>
        Dispatcher.InvokeAsync(() => _motionHud.Text = "动作 HUD：" + snap.SummaryLine());

    /// <summary>本机记下的一次判定。</summary>
    private sealed record LocalVerdict(bool Ok, string? Note, long At);
}
