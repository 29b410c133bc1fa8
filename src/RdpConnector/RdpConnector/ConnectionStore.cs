/*
 * Keeps the current Windows user's saved remote connections as JSON encrypted with DPAPI, and
 * provides a dialog for naming a connection. Load tries the main file and then its .bak copy. If
 * either file exists but neither can be read, Load throws instead of returning an empty list. Only
 * when neither exists does it migrate a legacy plain JSON settings file into a one-item book. Save
 * passes every book through Normalize, which runs Validate on each item, and then writes through
 * WriteAtomic, whose File.Replace keeps the previous file as the backup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace RdpConnector;
public static class ConnectionStore
{
    public static string DefaultPath => Path.Combine(Vault.Root, "connections.dat");
    /// <summary>
    /// Target.Parse runs first, so a bad address or port throws before the name checks. The Id must
    /// parse as a Guid, and the 80-character limit is checked before trimming. The returned copy
    /// stores the parsed Ip as Address and trims Name and Username.
    /// </summary>
    public static SavedConnection Validate(SavedConnection item)
    {
        var address = Target.Parse(item.Address, item.Port);
        if (!Guid.TryParse(item.Id, out _) || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 80 || item.Name.Any(char.IsControl))
            throw new InvalidDataException("连接名称需为 1–80 个字符。");
        if (item.Username.Length > 256 || item.Username.Any(char.IsControl))
            throw new InvalidDataException("用户名包含无效字符。");
        return item with { Address = address.Ip, Name = item.Name.Trim(), Username = item.Username.Trim() };
    }
    /// <summary>
    /// DPAPI only unprotects data with the same entropy, so changing this value would make existing
    /// stores fail with CryptographicException and Load would throw.
    /// </summary>
    static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("RdpConnector-connections-v1");
    public static ConnectionBook Load(string path, string? legacyPath = null)
    {
        // The main file wins over the backup. A candidate counts only if it decrypts, deserializes
        // and passes Normalize.
        foreach (var p in new[] { path, path + ".bak" })
        {
            if (!File.Exists(p)) continue;
            try
            {
                return Normalize(JsonSerializer.Deserialize<ConnectionBook>(ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser)) ?? throw new InvalidDataException());
            }
            catch (Exception e) when (e is IOException or CryptographicException or JsonException or InvalidDataException or ArgumentException or NullReferenceException)
            {
                // A corrupt current file or Windows-interrupted save can still have a valid backup; never overwrite either before validation.
            }
        }
        if (File.Exists(path) || File.Exists(path + ".bak")) // a corrupt or read-only store is never treated as empty, so it is never overwritten
            throw new InvalidDataException("已保存的连接读取失败。原文件已保留，请导出诊断后反馈。");
        // Migration is reached only when neither the store nor its backup exists.
        if (legacyPath is not null && File.Exists(legacyPath))
        {
            try
            {
                var settings = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(legacyPath))!;
                // The legacy file must hold Address, Port and Username keys. A missing key, a
                // non-numeric port or an invalid address lands in the catch below, and Load
                // returns an empty book.
                var item = Validate(new(Guid.NewGuid().ToString("N"), "上次连接", settings["Address"], int.Parse(settings["Port"]), settings["Username"]));
                var book = new ConnectionBook(new() { item }, item.Id);
                // Writing the store right away means the next Load finds the main file and never
                // reads the legacy file again.
                Save(path, book);
                return book;
            }
            catch (Exception e) when (e is JsonException or InvalidDataException or ArgumentException or FormatException or KeyNotFoundException or NullReferenceException) { }
        }
        // Empty book with no selected connection.
        return new([], null);
    }
    public static void Save(string path, ConnectionBook book)
    {
        book = Normalize(book);
        WriteAtomic(path, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(book), Entropy, DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// Data is first written to a uniquely named temp file next to the target, so a failed write
    /// leaves the existing store untouched.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, data);
            // When a store already exists, File.Replace swaps it out and keeps it as .bak, which
            // Load falls back to. On the first save there is nothing to replace, so the temp file
            // is simply moved. The finally block removes a temp file left behind by a failure.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Null Items or more than 200 items are rejected. Ids must be unique under ordinal comparison.
    /// SelectedId survives only if some item has it: a selection of "x" with no item "x" becomes
    /// null.
    /// </summary>
    static ConnectionBook Normalize(ConnectionBook book)
    {
        if (book.Items is null || book.Items.Count > 200) throw new InvalidDataException("最多保存 200 个连接。");
        var items = book.Items.Select(Validate).ToList();
        if (items.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != items.Count) throw new InvalidDataException("已保存连接的编号重复。");
        return new(items, items.Any(i => i.Id == book.SelectedId) ? book.SelectedId : null);
    }
}

internal sealed class ConnectionNameForm : Form
{
    /// <summary>
    /// The trimmed text is what callers read after the dialog returns OK.
    /// </summary>
    public string ConnectionName => name.Text.Trim();
    private readonly TextBox name = new() { Dock = DockStyle.Fill, MaxLength = 80 };
    public ConnectionNameForm(string initial)
    {
        var blue = Color.FromArgb(36, 98, 226); var ink = Color.FromArgb(24, 43, 69); var muted = Color.FromArgb(107, 120, 138);
        Text = "保存远程信息"; Font = new("Microsoft YaHei UI", 10F); ClientSize = new(400, 228);
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new(96F, 96F);
        DoubleBuffered = true; BackColor = Color.FromArgb(246, 248, 252);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        var root = new SmoothTable { Dock = DockStyle.Fill, Padding = new(24, 20, 24, 20), RowCount = 5, ColumnCount = 1 };
        foreach (var height in new[] { 34, 30, 52, 28, 44 }) root.RowStyles.Add(new(SizeType.Absolute, height));
        root.Controls.Add(new Label { Text = "保存这台服务器", Font = new(Font.FontFamily, 16F, FontStyle.Bold), ForeColor = ink, Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        root.Controls.Add(new Label { Text = "起个好记的名字，下次直接选择连接。", ForeColor = muted, Font = new(Font.FontFamily, 9F), Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 1);
        var input = new SmoothPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(12, 10, 12, 8), Margin = new(0, 2, 0, 6) };
        // The border is drawn blue while the text box has focus. The Enter and Leave handlers
        // invalidate the panel so the colour updates.
        input.Paint += (_, e) => { using var pen = new Pen(name.Focused ? blue : Color.FromArgb(216, 225, 237)); e.Graphics.DrawRectangle(pen, 0, 0, input.Width - 1, input.Height - 1); };
        name.Text = initial; name.BorderStyle = BorderStyle.None; name.ForeColor = ink;
        name.Enter += (_, _) => input.Invalidate(); name.Leave += (_, _) => input.Invalidate();
        input.Controls.Add(name); root.Controls.Add(input, 0, 2);
        var hint = new Label { Text = "例如：香港业务服务器、测试机", ForeColor = muted, Font = new(Font.FontFamily, 9F), Dock = DockStyle.Fill, Margin = Padding.Empty };
        root.Controls.Add(hint, 0, 3);
        var actions = new SmoothTable { Dock = DockStyle.Fill, ColumnCount = 3, Margin = Padding.Empty };
        actions.ColumnStyles.Add(new(SizeType.Percent, 100)); actions.ColumnStyles.Add(new(SizeType.Absolute, 10)); actions.ColumnStyles.Add(new(SizeType.Absolute, 92));
        var save = new Button { Text = "保存连接", Dock = DockStyle.Fill, BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = Padding.Empty, Cursor = Cursors.Hand }; save.FlatAppearance.BorderSize = 0;
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = ink, FlatStyle = FlatStyle.Flat, Margin = Padding.Empty, Cursor = Cursors.Hand }; cancel.FlatAppearance.BorderColor = Color.FromArgb(216, 225, 237);
        // An invalid name keeps the dialog open, turns the hint red and refocuses the box. Length
        // needs no check here because MaxLength already caps it at 80.
        save.Click += (_, _) => {
            if (string.IsNullOrWhiteSpace(ConnectionName) || ConnectionName.Any(char.IsControl)) { hint.Text = "请输入有效的连接名称。"; hint.ForeColor = Color.FromArgb(185, 63, 63); name.Focus(); return; }
            DialogResult = DialogResult.OK;
        };
        actions.Controls.Add(save, 0, 0); actions.Controls.Add(cancel, 2, 0);
        root.Controls.Add(actions, 0, 4); Controls.Add(root); AcceptButton = save; CancelButton = cancel;
        // Selecting all text on show lets typing replace the initial name at once.
        Shown += (_, _) => { name.SelectAll(); name.Focus(); };
    }
}

/// <summary>
/// Double buffering with ResizeRedraw repaints the whole control on resize, reducing flicker.
/// </summary>
internal sealed class SmoothTable : TableLayoutPanel
{ public SmoothTable() { DoubleBuffered = true; ResizeRedraw = true; } }
internal sealed class SmoothPanel : Panel
{ public SmoothPanel() { DoubleBuffered = true; ResizeRedraw = true; } }
