/*
 * Drives a remote-desktop launcher: the user fills in a server endpoint, username and relay line,
 * and the form opens a NetworkSession tunnel, writes a temporary .rdp file and starts mstsc
 * against it. Every button action except "new" goes through RunAsync, which allows one operation
 * at a time via the busy flag and gives it a cancellable token. Before the action runs, RunAsync
 * cancels any background subscription refresh and waits for the session monitor. The form shares
 * state across its handlers: profile (relay nodes, preferred node, subscription URL), book (saved
 * servers), the latency results, and the live session/mstsc process/.rdp file. A 2.5-second timer
 * polls the tunnel, and an hourly timer refreshes the subscription. Closing is held back until the
 * session has been torn down.
 */
#pragma warning disable CA1416, CS8524
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RdpConnector;

public sealed class MainForm : Form
{
    private readonly TextBox address = new() { Dock = DockStyle.Fill };
    private readonly NumericUpDown port = new() { Minimum = 1, Maximum = 65535, Value = 3389, Dock = DockStyle.Fill };
    private readonly TextBox username = new() { Text = "Administrator", Dock = DockStyle.Fill };
    private readonly ComboBox lines = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    private readonly Button connect = new() { Text = "连接远程桌面", AutoSize = false, Width = 180, Height = 42 };
    private readonly Button disconnect = new() { Text = "断开", Width = 78, Height = 42, Enabled = false };
    private readonly Button measure = new() { Text = "测速", Width = 100, Height = 36 };
    private readonly Button update = new() { Text = "更新线路", Width = 100, Height = 36 };
    private readonly Button import = new() { Text = "导入线路更新", Width = 126, Height = 36 };
    private readonly Button cancel = new() { Text = "取消", Width = 78, Height = 36, Visible = false };
    private readonly Label status = new() { Text = "正在准备香港线路…", Dock = DockStyle.Fill, AutoSize = false };
    private readonly Label transport = new() { Text = "TCP / UDP：尚未连接", AutoSize = true };
    private readonly Label details = new() { Text = "选好线路即可连接；点击“测速”可选择响应最快的线路。", Dock = DockStyle.Fill, AutoSize = false };
    private readonly ListBox results = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
    private readonly NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "远程桌面连接器", Visible = false };
    /// <summary>
    /// Polls the active session every 2500 ms via MonitorAsync.
    /// </summary>
    private readonly System.Windows.Forms.Timer monitor = new() { Interval = 2500 };
    /// <summary>
    /// Fires every 3,600,000 ms (one hour) to start a background subscription refresh when nothing
    /// else is happening.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 3600000 };
    /// <summary>
    /// Timestamped status history written by SetStatus and capped at 150 entries. ExportDiagnostics
    /// writes it out.
    /// </summary>
    private readonly List<string> diagnostics = new();
    /// <summary>
    /// Median connect time per node name from the last measurement. A null value means no sample
    /// succeeded, and a missing key means the node was not measured.
    /// </summary>
    private readonly Dictionary<string, double?> measurements = new(StringComparer.Ordinal);
    /// <summary>
    /// Empty placeholder until InitializeAsync (or preview mode) loads the stored profile.
    /// </summary>
    private Profile profile = new(new(), null, null, null);
    private ConnectionBook book = new(new(), null);
    private readonly ComboBox saved = new() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button saveConnection = new() { Text = "保存" };
    private readonly Button newConnection = new() { Text = "新建" };
    private readonly Button deleteConnection = new() { Text = "删除" };
    /// <summary>
    /// False until the stored profile and saved connections have loaded. While false, RunAsync
    /// ignores every button and most controls stay disabled.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set while saved-connection or line controls are filled programmatically, so their change
    /// handlers do not invalidate measurements or re-apply a selection midway.
    /// </summary>
    private bool applyingConnection;
    /// <summary>
    /// Non-null only while BackgroundUpdateAsync is running. It is both that task's cancel handle
    /// and its re-entry guard.
    /// </summary>
    private CancellationTokenSource? backgroundCancellation;
    /// <summary>
    /// Awaited by RunAsync and OnClosing, so a background refresh never overlaps a user action or
    /// shutdown.
    /// </summary>
    private Task backgroundUpdate = Task.CompletedTask;
    /// <summary>
    /// Node name with the lowest successful median from the last measurement, or null when none
    /// succeeded or results were invalidated.
    /// </summary>
    private string? fastest;
    /// <summary>
    /// Assigned only after mstsc has been started and attached. A non-null value means a remote
    /// desktop is running through the tunnel.
    /// </summary>
    private NetworkSession? session;
    private Process? remote;
    private string? rdpFile;
    /// <summary>
    /// Token source for the operation RunAsync is currently running. The cancel button triggers it.
    /// </summary>
    private CancellationTokenSource? operation;
    private bool busy;
    private bool monitoring;
    /// <summary>
    /// Last MonitorAsync task. The timer skips a tick while it is still running, and RunAsync waits
    /// for it.
    /// </summary>
    private Task monitorTask = Task.CompletedTask;
    private bool closing;
    /// <summary>
    /// Set by OnClosing once cleanup has finished, so the second Close call is allowed through.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Suppresses the "switch line" prompt while PopulateLines rebuilds the combo box.
    /// </summary>
    private bool initializingLines;
    /// <summary>
    /// Preview mode loads the profile synchronously and never starts timers, background loading or
    /// network work.
    /// </summary>
    private readonly bool preview;
    /// <summary>
    /// Assigned in BuildLayout, which the constructor always calls before anything reads it.
    /// </summary>
    private TableLayoutPanel layout = null!;
    /// <summary>
    /// Whether row 6 (the measurement list) is currently expanded; ShowMeasurements uses it to
    /// avoid resizing the window twice.
    /// </summary>
    private bool resultsExpanded;

    public MainForm(bool previewMode = false)
    {
        preview = previewMode;
        // In preview the profile is read immediately and the form is marked ready, so buttons
        // become usable without InitializeAsync.
        if (preview)
        {
            profile = Vault.Load();
            ready = true;
        }
        Text = "远程桌面连接器 · 轻量版 0.4.2";
        Font = new("Microsoft YaHei UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new(96, 96);
        ClientSize = new(620, 494);
        MinimumSize = new(636, 533);
        DoubleBuffered = true;
        ResizeRedraw = true;
        SuspendLayout();
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(246, 248, 252);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        tray.Icon = Icon;
        BuildLayout();
        // At construction the book is still empty, so this call only adds the placeholder entry.
        PopulateSaved();
        PopulateLines();
        ResumeLayout(true);
        UpdateControls();

        // Each action lambda receives RunAsync's operation token. The disconnect action ignores it
        // because teardown should not be cancelled halfway.
        connect.Click += async (_, _) => await RunAsync(ConnectAsync);
        disconnect.Click += async (_, _) => await RunAsync(async _ => await StopSessionAsync());
        measure.Click += async (_, _) => await RunAsync(MeasureAsync);
        update.Click += async (_, _) => await RunAsync(UpdateAsync);
        import.Click += async (_, _) => await RunAsync(ImportAsync);
        saveConnection.Click += async (_, _) => await RunAsync(SaveConnectionAsync);
        deleteConnection.Click += async (_, _) => await RunAsync(DeleteConnectionAsync);
        // Not routed through RunAsync because it only resets the inputs. Choosing the placeholder
        // makes ApplySavedConnection leave the fields alone, and clearing the address invalidates
        // any measurements.
        newConnection.Click += (_, _) =>
        {
            saved.SelectedIndex = 0;
            address.Clear();
            port.Value = 3389;
            username.Text = "Administrator";
            lines.SelectedIndex = 0;
            address.Focus();
            SetStatus("填写服务器信息后，点击保存。");
        };
        saved.SelectedIndexChanged += (_, _) => ApplySavedConnection();
        cancel.Click += (_, _) => operation?.Cancel();
        // Latency figures belong to a specific address and port, so editing either one discards
        // them.
        address.TextChanged += (_, _) => InvalidateMeasurements();
        port.ValueChanged += (_, _) => InvalidateMeasurements();
        // Changing the line during a session does not reconnect. It only relabels the connect
        // button, and ConnectAsync performs the switch when that button is pressed.
        lines.SelectedIndexChanged += (_, _) =>
        {
            if (!initializingLines && session != null)
            {
                connect.Text = "换线并重新连接";
                status.Text = "已选择新线路，点击“换线并重新连接”后生效。";
            }
        };
        monitor.Tick += async (_, _) =>
        {
            // Prevents overlapping polls when a status request takes longer than the 2.5-second
            // interval.
            if (!monitorTask.IsCompleted) return;
            monitorTask = MonitorAsync();
            await monitorTask;
        };
        refresh.Tick += (_, _) =>
        {
            // Refresh only when idle, with no running session and a configured subscription.
            // BackgroundUpdateAsync repeats these checks itself.
            if (!busy && backgroundUpdate.IsCompleted && session == null && profile.SubscriptionUrl != null)
                backgroundUpdate = BackgroundUpdateAsync();
        };
        FormClosing += OnClosing;
        Resize += (_, _) =>
        {
            // Minimizing hides the window to the tray only while a session is running. Otherwise
            // it minimizes normally.
            if (WindowState == FormWindowState.Minimized && session != null)
            {
                tray.Visible = true;
                Hide();
            }
        };
        tray.DoubleClick += (_, _) => RestoreWindow();
        var tools = new ContextMenuStrip();
        tools.Items.Add("打开连接器", null, (_, _) => RestoreWindow());
        // Goes through OnClosing, so the user still gets the disconnect confirmation and the
        // cleanup sequence.
        tools.Items.Add("退出并断开", null, (_, _) => Close());
        tray.ContextMenuStrip = tools;
        Shown += async (_, _) =>
        {
            // Preview stops after showing the node count. No timers are started and
            // InitializeAsync is not called.
            if (preview) { status.Text = $"已载入 {profile.Nodes.Count} 条香港线路，等待填写服务器地址。"; return; }
            monitor.Start();
            refresh.Start();
            await InitializeAsync();
        };
    }

    /// <summary>
    /// Builds a one-column, nine-row table. From top to bottom the rows hold the header, the
    /// saved-server row, the input card, the connect/disconnect buttons, the tool buttons, the hint
    /// text, the measurement list, the status notice and the footer. Row heights are fixed pixel
    /// values; row 6 starts at 0 and is resized by ShowMeasurements.
    /// </summary>
    private void BuildLayout()
    {
        var ink = Color.FromArgb(24, 43, 69);
        var muted = Color.FromArgb(107, 120, 138);
        var blue = Color.FromArgb(36, 98, 226);
        // Applies the shared flat look. Primary buttons get a borderless blue fill, the rest a
        // white fill with a 1-pixel border.
        void Style(Button button, bool primary = false)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(216, 225, 237);
            button.BackColor = primary ? blue : Color.White;
            button.ForeColor = primary ? Color.White : ink;
            button.Cursor = Cursors.Hand;
            button.Margin = Padding.Empty;
        }
        layout = new SmoothTable { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 16), ColumnCount = 1, RowCount = 9 };
        foreach (var height in new[] { 64, 40, 152, 52, 40, 28, 0, 56, 28 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));

        var header = new SmoothPanel { Dock = DockStyle.Fill, Size = new(572, 64), Margin = Padding.Empty };
        // Draws a small monitor outline (screen rectangle, stand and base) in white on the blue
        // square.
        var icon = new SmoothPanel { Location = new(0, 5), Size = new(40, 40), BackColor = blue };
        icon.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.White, 2);
            e.Graphics.DrawRectangle(pen, 9, 10, 22, 15);
            e.Graphics.DrawLine(pen, 20, 25, 20, 30);
            e.Graphics.DrawLine(pen, 14, 31, 26, 31);
        };
        header.Controls.Add(icon);
        header.Controls.Add(new Label { Text = "远程桌面连接器", Font = new(Font.FontFamily, 18, FontStyle.Bold), ForeColor = ink, AutoSize = true, Location = new(52, 0) });
        header.Controls.Add(new Label { Text = "香港线路中转 · 仅远程桌面走代理", Font = new(Font.FontFamily, 9), ForeColor = muted, AutoSize = true, Location = new(54, 34) });
        var badge = new Label { Text = "轻量版 0.4.2", ForeColor = blue, BackColor = Color.FromArgb(231, 239, 255), TextAlign = ContentAlignment.MiddleCenter, Size = new(83, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new(489, 12) };
        header.Controls.Add(badge);
        layout.Controls.Add(header, 0, 0);

        // Input card with two 54% / 46% columns separated by a fixed 14-pixel gap. Labels sit in
        // rows 0 and 2, and inputs in rows 1 and 3.
        var card = new SmoothTable { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(14, 10, 14, 10), ColumnCount = 3, RowCount = 4, Margin = new(0, 0, 0, 4) };
        card.ColumnStyles.Add(new(SizeType.Percent, 54)); card.ColumnStyles.Add(new(SizeType.Absolute, 14)); card.ColumnStyles.Add(new(SizeType.Percent, 46));
        foreach (var height in new[] { 23, 37, 23, 37 }) card.RowStyles.Add(new(SizeType.Absolute, height));
        Label Caption(string text) => new() { Text = text, Dock = DockStyle.Fill, ForeColor = muted, Font = new(Font.FontFamily, 9), Margin = Padding.Empty };
        card.Controls.Add(Caption("服务器 IPv4"), 0, 0); card.Controls.Add(Caption("端口 · 默认 3389"), 2, 0);
        card.Controls.Add(address, 0, 1); card.Controls.Add(port, 2, 1);
        card.Controls.Add(Caption("用户名"), 0, 2); card.Controls.Add(Caption("香港线路"), 2, 2);
        card.Controls.Add(username, 0, 3); card.Controls.Add(lines, 2, 3);
        foreach (Control control in new Control[] { address, port, username, lines }) { control.Margin = Padding.Empty; control.ForeColor = ink; }
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(225, 232, 242));
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        layout.Controls.Add(card, 0, 2);

        // The combo box takes the single percent column. Each loop pass adds one 60-pixel column
        // and places its button in it, so the three buttons land in columns 1, 2 and 3.
        var connectionRow = new SmoothTable { Dock = DockStyle.Fill, ColumnCount = 4, Margin = new(0, 0, 0, 8) };
        connectionRow.ColumnStyles.Add(new(SizeType.Percent, 100));
        foreach (var button in new[] { newConnection, saveConnection, deleteConnection })
        {
            connectionRow.ColumnStyles.Add(new(SizeType.Absolute, 60));
            Style(button);
            button.Dock = DockStyle.Fill;
            button.Margin = new(6, 0, 0, 0);
            connectionRow.Controls.Add(button, connectionRow.ColumnStyles.Count - 1, 0);
        }
        saved.Margin = Padding.Empty;
        connectionRow.Controls.Add(saved, 0, 0);
        layout.Controls.Add(connectionRow, 0, 1);

        var actions = new SmoothTable { Dock = DockStyle.Fill, ColumnCount = 3, Margin = new(0, 6, 0, 6) };
        actions.ColumnStyles.Add(new(SizeType.Percent, 100)); actions.ColumnStyles.Add(new(SizeType.Absolute, 10)); actions.ColumnStyles.Add(new(SizeType.Absolute, 86));
        (connect.Dock, disconnect.Dock) = (DockStyle.Fill, DockStyle.Fill);
        connect.Font = new(Font.FontFamily, 10, FontStyle.Bold); Style(connect, true); Style(disconnect);
        actions.Controls.Add(connect, 0, 0); actions.Controls.Add(disconnect, 2, 0);
        layout.Controls.Add(actions, 0, 3);

        var controls = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = new(0, 3, 0, 0)
        };
        foreach (var button in new[] { measure, update, import, cancel })
        {
            Style(button);
            button.Height = 30;
            // Import gets 116 px for its longer caption, cancel 68 px, and measure and update 86
            // px each.
            button.Width = button == import ? 116 : button == cancel ? 68 : 86;
            button.Margin = new(0, 0, 8, 0);
            controls.Controls.Add(button);
        }
        layout.Controls.Add(controls, 0, 4);

        details.Text = "选好线路直接连接；需要时再点击测速。";
        details.Font = new(Font.FontFamily, 9);
        details.ForeColor = muted;
        details.Margin = Padding.Empty;
        layout.Controls.Add(details, 0, 5);

        // Matches the form background so the collapsed/expanded list blends into the page rather
        // than looking like a boxed control.
        results.BackColor = BackColor;
        results.ForeColor = ink;
        results.Font = new(Font.FontFamily, 9);
        results.Margin = new(0, 0, 0, 8);
        results.Visible = false;
        layout.Controls.Add(results, 0, 6);

        var notice = new SmoothPanel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(232, 240, 254), Padding = new(12, 8, 12, 8), Margin = new(0, 0, 0, 6) };
        status.ForeColor = Color.FromArgb(41, 82, 145);
        status.Font = new(Font.FontFamily, 9);
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.Margin = Padding.Empty;
        notice.Controls.Add(status);
        layout.Controls.Add(notice, 0, 7);

        var footer = new SmoothTable { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        footer.ColumnStyles.Add(new(SizeType.Percent, 100)); footer.ColumnStyles.Add(new(SizeType.Absolute, 76));
        transport.ForeColor = muted; transport.Font = new(Font.FontFamily, 9); transport.Dock = DockStyle.Fill; transport.Margin = Padding.Empty;
        transport.TextAlign = ContentAlignment.MiddleLeft;
        footer.Controls.Add(transport, 0, 0);
        // Export link in the right 76-pixel footer column, beside the transport status text.
        var diagnostic = new LinkLabel { Text = "导出诊断", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, Font = new(Font.FontFamily, 9), LinkColor = muted, LinkBehavior = LinkBehavior.HoverUnderline, Margin = Padding.Empty };
        diagnostic.LinkClicked += (_, _) => ExportDiagnostics();
        footer.Controls.Add(diagnostic, 1, 0);
        layout.Controls.Add(footer, 0, 8);
        Controls.Add(layout);
    }

    /// <summary>
    /// Shows or hides the measurement list and grows or shrinks the window by the same amount, so
    /// the other rows keep their sizes. The row height scales with DPI: at 96 DPI it is 110 px, and
    /// at 144 DPI it is round(110 × 144 / 96) = 165 px. The early return stops a repeated call from
    /// resizing the window twice.
    /// </summary>
    private void ShowMeasurements(bool visible)
    {
        if (resultsExpanded == visible) return;
        SuspendLayout();
        layout.SuspendLayout();
        resultsExpanded = visible;
        var height = (int)Math.Round(110 * CurrentAutoScaleDimensions.Height / 96.0);
        layout.RowStyles[6].Height = visible ? height : 0;
        results.Visible = visible;
        ClientSize = new(ClientSize.Width, ClientSize.Height + (visible ? height : -height));
        layout.ResumeLayout(true);
        ResumeLayout(true);
    }

    private void RestoreWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); tray.Visible = false; }
    /// <summary>
    /// Trims the typed address and combines it with the port spinner. Whatever Target.Parse throws
    /// reaches the caller, which inside RunAsync ends in one of its catch blocks.
    /// </summary>
    private Target GetTarget() => Target.Parse(address.Text.Trim(), (int)port.Value);

    /// <summary>
    /// Turns a node name ending in "-digits" into a friendly line label that keeps the digits as
    /// written, e.g. "hk-03" keeps "03". Names without that suffix are shown unchanged.
    /// </summary>
    private static string DisplayName(string name)
    {
        var match = Regex.Match(name, "-(\\d+)$");
        return match.Success ? $"香港线路 {match.Groups[1].Value}" : name;
    }

    /// <summary>
    /// Rebuilds the line combo box. Entry 0 is the automatic choice (Name null), labelled with the
    /// fastest node and its time when one is known. Each node label gets a suffix: nothing if it
    /// was not measured, a failure note if it was measured as null, or its median in ms. The
    /// previously selected node is reselected by name; if it is no longer in the profile, the
    /// selection falls back to automatic.
    /// </summary>
    private void PopulateLines()
    {
        initializingLines = true;
        var previous = (lines.SelectedItem as LineChoice)?.Name;
        lines.BeginUpdate(); lines.Items.Clear();
        var autoLabel = fastest == null ? "默认线路（可手动测速）" : $"自动选择（{DisplayName(fastest)}，{measurements.GetValueOrDefault(fastest, null):F0} ms）";
        lines.Items.Add(new LineChoice(null, autoLabel));
        foreach (var node in profile.Nodes)
        {
            var state = measurements.TryGetValue(node.Name, out var value) ? value == null ? " · 未能连接目标" : $" · {value:F0} ms" : "";
            lines.Items.Add(new LineChoice(node.Name, DisplayName(node.Name) + state));
        }
        lines.SelectedIndex = 0;
        // Index 0 is skipped because the automatic entry's Name is null and must never match a
        // stored node name.
        if (previous != null) for (var i = 1; i < lines.Items.Count; i++) if (((LineChoice)lines.Items[i]).Name == previous) lines.SelectedIndex = i;
        lines.EndUpdate();
        initializingLines = false;
    }

    /// <summary>
    /// Discards latency results whenever the target changes, collapsing the list and clearing the
    /// timings from the line labels.
    /// </summary>
    private void InvalidateMeasurements()
    {
        // While a saved connection is being applied, every field change would land here.
        // ApplySavedConnection calls this once itself after it finishes.
        if (applyingConnection) return;
        // Nothing to clear, so the combo box is not rebuilt on every keystroke in the address box.
        if (fastest == null && measurements.Count == 0 && !resultsExpanded) return;
        fastest = null;
        measurements.Clear();
        results.Items.Clear();
        ShowMeasurements(false);
        // Before the first PopulateLines call the combo box is empty and there are no labels to
        // refresh.
        if (lines.Items.Count > 0) PopulateLines();
    }
    /// <summary>
    /// Combo-box entry pairing a node name (null for automatic) with its display text. ToString
    /// supplies the text the ComboBox shows.
    /// </summary>
    private sealed record LineChoice(string? Name, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Runs one user action at a time. It disables the controls, stops the background refresh and
    /// waits for it and any monitor poll, so nothing else touches the profile or session while the
    /// action runs. Errors are turned into status text rather than being rethrown. Calls made
    /// before loading completes, while another action is busy, or during shutdown are dropped
    /// silently.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        if (!ready || busy || closing) return;
        busy = true;
        operation = new CancellationTokenSource();
        UpdateControls();
        try
        {
            backgroundCancellation?.Cancel();
            await backgroundUpdate;
            await monitorTask;
            // Covers a cancel click made while RunAsync was still waiting for the background work
            // to finish.
            operation.Token.ThrowIfCancellationRequested();
            await action(operation.Token);
        }
        catch (OperationCanceledException) { SetStatus("操作已取消或超时，保留现有线路。"); }
        catch (System.ComponentModel.Win32Exception error) { SetStatus($"Windows 启动操作未完成（{error.NativeErrorCode}）。请导出诊断后反馈。"); }
        catch (InvalidDataException error) { SetStatus(error.Message); }
        catch (IOException error) { SetStatus(error.Message); }
        catch { SetStatus("操作失败。请检查网络或安全软件，可导出诊断后反馈。"); }
        finally
        {
            // The finally block always resets busy and re-enables the controls, even if the action
            // threw.
            operation.Dispose();
            operation = null;
            busy = false;
            UpdateControls();
        }
    }

    /// <summary>
    /// Derives every control's enabled state from ready, busy and whether a session exists. The
    /// line list stays enabled during a session so the user can pick a line for "switch and
    /// reconnect". The address, port and username boxes do not depend on ready, so they can be
    /// edited while data is still loading.
    /// </summary>
    private void UpdateControls()
    {
        var idle = !busy;
        var sessionActive = session != null;
        connect.Enabled = ready && idle;
        disconnect.Enabled = ready && idle && sessionActive;
        update.Enabled = import.Enabled = measure.Enabled = ready && idle && !sessionActive;
        newConnection.Enabled = saveConnection.Enabled = ready && idle && !sessionActive; saved.Enabled = ready && idle && !sessionActive;
        deleteConnection.Enabled = ready && idle && !sessionActive && saved.SelectedItem is SavedConnection;
        port.Enabled = username.Enabled = address.Enabled = idle && !sessionActive;
        lines.Enabled = ready && idle;
        cancel.Visible = busy;
    }

    /// <summary>
    /// Every status message is also kept in the diagnostic history. Once it exceeds 150 entries,
    /// the oldest is dropped.
    /// </summary>
    private void SetStatus(string text)
    {
        status.Text = text;
        diagnostics.Add($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} {text}");
        if (diagnostics.Count > 150) diagnostics.RemoveAt(0);
    }

    /// <summary>
    /// Asks SubscriptionService for a newer profile. The new profile is saved before it replaces
    /// the in-memory one, so disk and memory match. A null result means there was nothing to apply.
    /// </summary>
    private async Task UpdateAsync(CancellationToken cancellation)
    {
        if (session != null) return;
        if (profile.SubscriptionUrl == null)
        {
            SetStatus($"已载入 {profile.Nodes.Count} 条香港线路；在线订阅尚未配置。");
            return;
        }
        // Progress created on the UI thread, so reports raised on the pool thread are posted back
        // to SetStatus safely.
        IProgress<string> progress = new Progress<string>(SetStatus);
        // Snapshot so the worker reads a fixed profile even if the field is reassigned.
        var current = profile;
        Profile? replacement = await Task.Run(() => SubscriptionService.TryUpdateAsync(current, progress.Report, cancellation), cancellation);
        if (replacement == null) return;
        await Task.Run(() => Vault.Save(replacement), cancellation);
        profile = replacement;
        InvalidateMeasurements();
        PopulateLines();
        SetStatus($"香港线路已更新，共 {profile.Nodes.Count} 条。填写目标地址后连接。");
    }

    /// <summary>
    /// Measures every node against the current target and stores the lowest successful median as
    /// the preferred node. The inputs are saved first, so a measured target is also persisted.
    /// </summary>
    private async Task MeasureAsync(CancellationToken cancellation)
    {
        if (session != null) return;
        var target = GetTarget();
        await SaveSettingsAsync();
        ShowMeasurements(true);
        fastest = null;
        measurements.Clear();
        results.Items.Clear();
        var current = profile;
        IProgress<(string Name, double? Value, bool Complete)> progress = new Progress<(string Name, double? Value, bool Complete)>(item =>
        {
            if (item.Complete)
                results.Items.Add(DisplayName(item.Name) + (item.Value is { } ms ? $"    {ms:F0} ms" : "    未能连接目标端口"));
            else SetStatus($"正在测量 {DisplayName(item.Name)} 到目标端口的响应耗时…");
        });
        // Runs on the thread pool. It starts a single CoreHost with all nodes, then switches its
        // selection from node to node instead of starting a host per node.
        async Task<Dictionary<string, double?>> TestAsync(CancellationToken cancellation)
        {
            var output = new Dictionary<string, double?>();
            await using var core = new CoreHost();
            await core.StartAsync(current.Nodes, current.Nodes[0].Name, null, cancellation);
            foreach (var node in current.Nodes)
            {
                cancellation.ThrowIfCancellationRequested();
                progress.Report((node.Name, null, false));
                await core.SelectAsync(node.Name, cancellation);
                var samples = new List<double>();
                // Takes up to three connect-time samples per node, 100 ms apart. A failed first
                // attempt ends that node with no samples; a failure after a success keeps the
                // earlier samples and moves on to the next attempt.
                for (var sample = 0; sample < 3; sample++)
                {
                    try { samples.Add(await core.MeasureConnectAsync(target, cancellation)); }
                    catch (Exception error) when (error is IOException or OperationCanceledException or System.Net.Sockets.SocketException)
                    { cancellation.ThrowIfCancellationRequested(); if (samples.Count == 0) break; }
                    await Task.Delay(100, cancellation);
                }
                // Middle value of the sorted samples. For [40, 55, 90] it is index 1 → 55 ms. With
                // two samples, e.g. [40, 90], index 2/2 = 1 picks the higher one, 90 ms.
                double? result = samples.Count == 0 ? null : samples.Order().ElementAt(samples.Count / 2);
                output[node.Name] = result;
                progress.Report((node.Name, result, true));
            }
            return output;
        }
        foreach (var item in await Task.Run(() => TestAsync(cancellation), cancellation)) measurements[item.Key] = item.Value;
        // Nodes that never connected are excluded. If all failed, fastest stays null and the
        // automatic label shows no time.
        fastest = measurements.Where(item => item.Value != null).OrderBy(item => item.Value).Select(item => item.Key).FirstOrDefault();
        PopulateLines();
        if (fastest is null)
        {
            SetStatus("所有线路均未能连接目标端口。请检查地址、端口和服务器防火墙。");
            return;
        }
        // Persisting the winner makes it the default line for later connections and restarts.
        profile = profile with { PreferredNode = fastest };
        var preferred = profile;
        await Task.Run(() => Vault.Save(preferred));
        details.Text = "数值为目标 RDP 响应耗时；实际传输由远程桌面协商。";
        SetStatus("测速完成，默认使用 " + DisplayName(fastest) + "。");
    }

    /// <summary>
    /// Starts the tunnel for the chosen line, writes a one-off .rdp file and launches mstsc with
    /// it. The session field is set only after every step has succeeded. On failure, the catch
    /// block closes mstsc, disposes the tunnel and deletes the file before rethrowing.
    /// </summary>
    private async Task ConnectAsync(CancellationToken cancellation)
    {
        var target = GetTarget();
        // The username is written into a line-based .rdp file, so a newline or control character
        // would break it or add unintended settings.
        if (username.Text.Any(char.IsControl)) throw new InvalidDataException("用户名不能包含换行或控制字符。");
        var requested = (lines.SelectedItem as LineChoice)?.Name;
        // Reconnecting on another line requires confirmation, then fully stops the current session
        // before a new one is built.
        if (session != null)
        {
            if (MessageBox.Show(this, "换线会断开当前远程桌面并重新连接，服务器上的登录会话通常仍会保留。继续吗？", "切换线路",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK) return;
            await StopSessionAsync();
        }
        // Line priority: the explicit choice, then the measured fastest, then the stored preferred
        // node if it still exists, then the first node. For example, with automatic selected, no
        // measurement and PreferredNode "hk-2" missing from the list, the first node is used.
        var selected = requested ?? fastest ?? (profile.Nodes.Any(n => n.Name == profile.PreferredNode) ? profile.PreferredNode : profile.Nodes.FirstOrDefault()?.Name);
        if (selected is null)
            throw new InvalidDataException("没有可用线路，请重新测速或检查服务器端口。");
        await SaveSettingsAsync();
        // Only the status wording depends on whether the process already runs as administrator.
        SetStatus(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)
            ? "正在建立专用隧道（已具备管理员权限，无需再次授权）…" : "正在建立专用隧道；请允许 Windows 管理员授权…");
        var candidate = new NetworkSession();
        try
        {
            // The subscription URL is cleared from the profile before it is passed to the session.
            var request = new SessionRequest(profile with { SubscriptionUrl = null }, selected, target);
            // Handle is read here on the UI thread, because window properties must not be accessed
            // from the pool thread below.
            var owner = Handle;
            await Task.Run(() => candidate.StartAsync(request, cancellation, owner), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // A GUID-based name keeps each launch's file unique inside Vault.Root.
            // StopSessionAsync and the failure path delete it.
            rdpFile = Path.Combine(Vault.Root, "connection-" + Guid.NewGuid().ToString("N") + ".rdp");
            var content = "full address:s:" + target.Endpoint + "\r\nusername:s:" + username.Text.Trim() +
                "\r\nprompt for credentials:i:1\r\nauthentication level:i:2\r\ngatewayusagemethod:i:0\r\nredirectclipboard:i:1" +
                "\r\nredirectprinters:i:0\r\nredirectcomports:i:0\r\nredirectsmartcards:i:0\r\n";
            // Written as UTF-16 (Encoding.Unicode).
            await File.WriteAllTextAsync(rdpFile, content, Encoding.Unicode, cancellation);
            // mstsc is started from the Windows system folder with the file passed as a single
            // argument, without going through the shell.
            var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe"))
            { UseShellExecute = false };
            info.ArgumentList.Add(rdpFile);
            remote = await Task.Run(() => Process.Start(info)) ?? throw new IOException("无法启动 Windows 远程桌面。");
            await Task.Run(() => candidate.AttachRemoteAsync(remote, cancellation), cancellation);
            session = candidate;
            profile = profile with { PreferredNode = selected };
            var updated = profile;
            await Task.Run(() => Vault.Save(updated));
            connect.Text = "重新连接";
            transport.Text = "TCP / UDP：等待远程桌面建立连接";
            SetStatus("已启动远程桌面，使用 " + DisplayName(selected) + "。密码请在系统窗口中输入。");
        }
        catch
        {
            // Only clears the field if this attempt had already become the session, so another
            // session is never discarded.
            if (ReferenceEquals(session, candidate)) session = null;
            await CloseRemoteAsync();
            await Task.Run(async () => await candidate.DisposeAsync());
            DeleteRdpFile();
            throw;
        }
    }

    /// <summary>
    /// Tears down in a fixed order: mstsc first, then the tunnel, then the .rdp file. The session
    /// field is cleared before disposal so MonitorAsync stops polling it. Callers are responsible
    /// for calling UpdateControls.
    /// </summary>
    private async Task StopSessionAsync()
    {
        await CloseRemoteAsync();
        if (session != null)
        {
            var old = session;
            session = null;
            await Task.Run(async () => await old.DisposeAsync());
        }
        DeleteRdpFile();
        connect.Text = "连接远程桌面";
        transport.Text = "TCP / UDP：尚未连接";
        tray.Visible = false;
        SetStatus("已断开远程桌面并清理专用隧道。");
    }

    /// <summary>
    /// Takes ownership by clearing the field first, so a second concurrent call finds nothing to
    /// do. It kills mstsc if it is still running and waits up to 2000 ms for it to exit.
    /// </summary>
    private async Task CloseRemoteAsync()
    {
        var owned = remote;
        remote = null;
        if (owned is null) return;
        await Task.Run(() =>
        {
            try
            {
                if (!owned.HasExited) { owned.Kill(); owned.WaitForExit(2000); }
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            finally { owned.Dispose(); }
        });
    }

    /// <summary>
    /// Deletion is best-effort. The path is forgotten even if the delete failed, so a later call
    /// does not retry it.
    /// </summary>
    private void DeleteRdpFile()
    {
        if (rdpFile != null)
        {
            try { File.Delete(rdpFile); } catch (IOException) { }
            rdpFile = null;
        }
    }

    /// <summary>
    /// Timer-driven check of the session's health. A failed or erroring status reply ends the
    /// session. Otherwise the UDP and TCP counters update the transport label. The session also
    /// ends once mstsc has exited and both counters are zero.
    /// </summary>
    private async Task MonitorAsync()
    {
        // Skips while another poll is running, a user action holds busy, or the form is closing.
        if (monitoring || busy || closing || session is not { } active) return;
        monitoring = true;
        try
        {
            var reply = await Task.Run(() => active.StatusAsync(CancellationToken.None));
            if (!reply.Ok)
            {
                await StopSessionAsync();
                SetStatus("隧道异常，已断开本次远程桌面。请更换线路后重连。");
                UpdateControls();
                return;
            }
            // Any UDP activity is reported first. Otherwise the label shows TCP-only, and
            // otherwise waiting for connection or credentials.
            transport.Text = reply.Udp > 0 ? $"传输：已观察到 UDP（TCP {reply.Tcp} / UDP {reply.Udp}）"
                : reply.Tcp > 0 ? "传输：TCP 已连接，尚未观察到 UDP" : "传输：等待连接或凭据输入";
            if (remote is { } process && process.HasExited && reply.Tcp == 0 && reply.Udp == 0)
            {
                await StopSessionAsync();
                UpdateControls();
            }
        }
        catch { await StopSessionAsync(); SetStatus("网络助手连接中断，已停止本次远程桌面。"); UpdateControls(); }
        finally { monitoring = false; }
    }

    /// <summary>
    /// Imports an .rdpcfg package. The file size is checked before it is read, the nodes are
    /// validated with CoreHost, and the profile is saved, applied, and then refreshed online when a
    /// subscription URL is configured.
    /// </summary>
    private async Task ImportAsync(CancellationToken cancellation)
    {
        using var dialog = new OpenFileDialog { Title = "导入服务商提供的线路更新文件", Filter = "线路更新文件 (*.rdpcfg)|*.rdpcfg", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Limit is 2 × 1024 × 1024 = 2,097,152 bytes.
        if (new FileInfo(dialog.FileName).Length > 2 * 1024 * 1024) throw new InvalidDataException("更新文件过大。");
        var bytes = await File.ReadAllBytesAsync(dialog.FileName, cancellation);
        var replacement = UpdatePackage.Decode(bytes);
        await Task.Run(() => CoreHost.ValidateProfileAsync(replacement.Nodes, cancellation), cancellation);
        await Task.Run(() => Vault.Save(replacement), cancellation);
        profile = replacement;
        InvalidateMeasurements(); PopulateLines();
        SetStatus($"更新文件已导入，载入 {profile.Nodes.Count} 条香港线路。");
        await UpdateAsync(cancellation);
    }

    /// <summary>
    /// async void handler that defers closing. The first pass always cancels the close, stops every
    /// timer and task, tears down the session, then sets allowClose and calls Close again, which
    /// this guard then lets through. If the user declines the confirmation, closing stays false and
    /// the form remains open.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        if (closing) return;
        if (session != null && MessageBox.Show(this, "退出连接器会断开本次远程桌面。退出吗？", "退出连接器",
            MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        closing = true;
        operation?.Cancel();
        backgroundCancellation?.Cancel();
        monitor.Stop();
        refresh.Stop();
        await backgroundUpdate;
        while (busy || monitoring) await Task.Delay(50);
        await StopSessionAsync();
        tray.Dispose();
        monitor.Dispose();
        refresh.Dispose();
        allowClose = true;
        Close();
    }

    /// <summary>
    /// Loads the profile and saved connections off the UI thread, then enables the form and starts
    /// a background refresh without awaiting it. If loading fails, ready stays false and every
    /// RunAsync action remains ignored.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var loaded = await Task.Run(() => (profile: Vault.Load(), book: ConnectionStore.Load(ConnectionStore.DefaultPath, Path.Combine(Vault.Root, "ui.json"))));
            // If the user started closing during the load, the results are discarded.
            if (closing) return;
            profile = loaded.profile;
            book = loaded.book;
            ready = true;
            // The lines are filled before the saved servers, so applying the selected server can
            // find its stored node in the line list.
            PopulateLines();
            PopulateSaved();
            UpdateControls();
            SetStatus("已就绪，选择已保存的服务器或填写新的服务器信息。");
            backgroundUpdate = BackgroundUpdateAsync();
        }
        catch { SetStatus("本地信息读取失败，原文件已保留。请导出诊断后反馈。"); }
    }

    /// <summary>
    /// One-shot subscription refresh that never blocks the user. State is checked again after each
    /// await, because RunAsync may have cancelled it or a session may have started in the meantime.
    /// Its progress messages are discarded.
    /// </summary>
    private async Task BackgroundUpdateAsync()
    {
        if (!ready || busy || closing || session != null || backgroundCancellation is not null || profile.SubscriptionUrl is null)
            return;
        var source = new CancellationTokenSource();
        backgroundCancellation = source;
        var current = profile;
        try
        {
            SetStatus("可直接连接，正在后台更新香港线路…");
            var replacement = await Task.Run(() =>
                SubscriptionService.TryUpdateAsync(current, _ => { }, source.Token), source.Token);
            // A late result is dropped if a user action, shutdown or session began while the
            // download ran.
            if (source.IsCancellationRequested || busy || closing || session != null) return;
            if (replacement is null) { SetStatus("后台更新暂未成功，现有线路仍可使用。"); return; }
            await Task.Run(() => Vault.Save(replacement));
            if (source.IsCancellationRequested || busy || closing) return;
            profile = replacement;
            InvalidateMeasurements();
            PopulateLines();
            SetStatus($"香港线路已更新，共 {profile.Nodes.Count} 条。可以直接连接。");
        }
        catch (OperationCanceledException) { if (!closing) SetStatus("继续使用现有线路，可直接连接。"); }
        catch { if (!closing && !busy) SetStatus("后台更新暂未成功，现有线路仍可使用。"); }
        finally
        {
            // Clearing this field allows the next timer tick or initialization to start a new
            // refresh.
            backgroundCancellation = null;
            source.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds the saved-server list with a placeholder at index 0 and restores the selection
    /// recorded in book.SelectedId. It then applies that server once, since the change handler is
    /// suppressed during the rebuild.
    /// </summary>
    private void PopulateSaved()
    {
        applyingConnection = true;
        saved.BeginUpdate(); saved.Items.Clear(); saved.Items.Add("选择已保存的服务器…");
        foreach (var item in book.Items) saved.Items.Add(item);
        saved.SelectedIndex = 0;
        for (var i = 1; i < saved.Items.Count; i++) if (((SavedConnection)saved.Items[i]).Id == book.SelectedId) saved.SelectedIndex = i;
        saved.EndUpdate();
        applyingConnection = false;
        ApplySavedConnection();
    }

    /// <summary>
    /// Copies the selected saved server into the inputs and selects its stored line, or automatic
    /// if that node is gone. Choosing the placeholder leaves the current inputs untouched.
    /// </summary>
    private void ApplySavedConnection()
    {
        if (applyingConnection || saved.SelectedItem is not SavedConnection item) { UpdateControls(); return; }
        applyingConnection = true;
        SuspendLayout();
        address.Text = item.Address;
        port.Value = item.Port;
        username.Text = item.Username;
        lines.SelectedIndex = 0;
        for (var i = 1; i < lines.Items.Count; i++) if (((LineChoice)lines.Items[i]).Name == item.Node) lines.SelectedIndex = i;
        // The flag is lowered before invalidation, so the single explicit call actually clears
        // results that belonged to the previous target.
        applyingConnection = false;
        InvalidateMeasurements();
        ResumeLayout(true);
        UpdateControls();
    }

    /// <summary>
    /// Saves the current inputs under a name from a dialog. The selected entry's id is reused when
    /// one is selected; otherwise a new GUID is used. An edited entry keeps its position: for [A,
    /// B, C] with B edited, B is removed and B′ is reinserted at index 1, giving [A, B′, C].
    /// </summary>
    private async Task SaveConnectionAsync(CancellationToken cancellation)
    {
        var target = GetTarget();
        var existing = saved.SelectedItem as SavedConnection;
        using var dialog = new ConnectionNameForm(existing?.Name ?? target.Endpoint);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var item = ConnectionStore.Validate(new(existing?.Id ?? Guid.NewGuid().ToString("N"), dialog.ConnectionName,
            target.Ip, target.Port, username.Text, (lines.SelectedItem as LineChoice)?.Name));
        var items = book.Items.Where(i => i.Id != item.Id).ToList();
        if (existing == null) items.Add(item);
        else items.Insert(book.Items.FindIndex(i => i.Id == existing.Id), item);
        var replacement = new ConnectionBook(items, item.Id);
        await Task.Run(() => ConnectionStore.Save(ConnectionStore.DefaultPath, replacement), cancellation);
        // The book is replaced only after the save succeeds. PopulateSaved then selects the new or
        // edited entry through SelectedId.
        book = replacement; PopulateSaved(); SetStatus($"已保存“{item.Name}”，下次从上方列表直接选择。");
    }

    private async Task DeleteConnectionAsync(CancellationToken cancellation)
    {
        if (saved.SelectedItem is not SavedConnection item) return;
        if (MessageBox.Show(this, $"删除已保存的“{item.Name}”？", "删除连接", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // SelectedId becomes null, so the list returns to the placeholder while the inputs keep
        // their values.
        var replacement = new ConnectionBook(book.Items.Where(i => i.Id != item.Id).ToList(), null);
        await Task.Run(() => ConnectionStore.Save(ConnectionStore.DefaultPath, replacement), cancellation);
        book = replacement; PopulateSaved(); SetStatus("已删除保存记录。当前填写的信息仍可连接或另存。");
    }

    /// <summary>
    /// Writes the current inputs to ui.json and records the selected saved server in the book. The
    /// control values are read on the UI thread before the file work moves to the pool.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        var settings = JsonSerializer.Serialize(new { Address = address.Text.Trim(), Port = ((int)port.Value).ToString(), Username = username.Text.Trim() });
        var currentBook = book with { SelectedId = (saved.SelectedItem as SavedConnection)?.Id };
        await Task.Run(() =>
        {
            Directory.CreateDirectory(Vault.Root);
            File.WriteAllText(Path.Combine(Vault.Root, "ui.json"), settings);
            ConnectionStore.Save(ConnectionStore.DefaultPath, currentBook);
        });
        book = currentBook;
    }

    /// <summary>
    /// Writes platform details, node count, last update time, transport state, the status history,
    /// and the last 30 lines of the helper status file if it exists. Any failure is reported as a
    /// status message.
    /// </summary>
    private void ExportDiagnostics()
    {
        using var dialog = new SaveFileDialog { FileName = "连接诊断.txt", Filter = "文本文件|*.txt" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var content = $"RdpConnector 0.4.2\r\nWindows build: {Environment.OSVersion.Version.Build}\r\nArchitecture: {RuntimeInformation.OSArchitecture}\r\n香港节点数: {profile.Nodes.Count}\r\n最近订阅更新: {(profile.UpdatedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz") ?? "未更新")}\r\n{transport.Text}\r\n\r\n" + string.Join("\r\n", diagnostics);
            var helperStatus = Path.Combine(Vault.Root, "helper-status.txt");
            if (File.Exists(helperStatus)) content += "\r\n\r\n网络助手状态：\r\n" + string.Join("\r\n", File.ReadLines(helperStatus).TakeLast(30));
            File.WriteAllText(dialog.FileName, content, Encoding.UTF8);
            SetStatus("已导出诊断，不包含订阅地址、节点密码或服务器密码。");
        }
        catch { SetStatus("诊断文件保存失败。"); }
    }
}
