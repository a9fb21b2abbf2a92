/*
 * Generates files in bulk with Engine.Builder.BuildAll from a config workbook, a template and a
 * save folder. The template path and save folder are kept in small text files under the user's
 * local application data, and the constructor restores them. The config path is never stored.
 * Run_Click checks all three paths, runs the build on a worker thread, and logs each returned name
 * and the total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CellTool.Controls;

/// <summary>批量生成页。</summary>
public partial class BuildPage : UserControl
{
    /// <summary>
    /// LocalApplicationData\CellTool, the folder that holds both memory files.
    /// </summary>
    private readonly string _configDir;
    private DispatcherTimer? _drain;
    private readonly Queue<string> _q = new();
    /// <summary>
    /// The two memory-file paths are public read-only, set once in the constructor.
    /// </summary>
    public string MemTplPath { get; private set; }
    public string MemSaveDir { get; private set; }

    public BuildPage()
    {
        InitializeComponent();
        _configDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CellTool");
        // CreateDirectory does nothing if the folder exists. It must run before any WriteAllText
        // into it.
        Directory.CreateDirectory(_configDir);
        MemTplPath = Path.Combine(_configDir, "build_tpl.txt");
        MemSaveDir = Path.Combine(_configDir, "build_savedir.txt");
        // Stored text is loaded as-is, without trimming.
        if (File.Exists(MemTplPath)) TplBox.Text = File.ReadAllText(MemTplPath);
        if (File.Exists(MemSaveDir)) SaveDirBox.Text = File.ReadAllText(MemSaveDir);
    }

    private void SaveDirBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog();
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        { SaveDirBox.Text = dlg.SelectedPath; File.WriteAllText(MemSaveDir, dlg.SelectedPath); }
    }

    private void OpenBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Excel 文件 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*" };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
        { TplBox.Text = dlg.FileName; File.WriteAllText(MemTplPath, dlg.FileName); }
    }

    private void CfgBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Excel 文件 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*" };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            CfgBox.Text = dlg.FileName;
    }

    private void SavePath_Click(object sender, RoutedEventArgs e)
    {
        if (TplBox.Text.Trim().Length == 0) { Log("还没有模板文件。"); return; }
        // Saves whatever is in the box, including a path typed by hand, after trimming it.
        File.WriteAllText(MemTplPath, TplBox.Text.Trim());
        Log("已记住模板文件：" + TplBox.Text.Trim());
    }

    private void ClearPath_Click(object sender, RoutedEventArgs e)
    {
        TplBox.Text = "";
        // Delete errors are ignored, so the box is cleared and the message logged even if the file
        // remains.
        try { if (File.Exists(MemTplPath)) File.Delete(MemTplPath); } catch { }
        Log("模板已清除。");
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        string saveDir = SaveDirBox.Text.Trim();
        string tpl    = TplBox.Text.Trim();
        string cfg    = CfgBox.Text.Trim();
        // Checks run in order and only the first failure is logged: empty fields first, then
        // existence on disk.
        if (saveDir.Length == 0) { Log("请填保存目录。"); return; }
        if (tpl.Length == 0)     { Log("请选模板文件。"); return; }
        if (cfg.Length == 0)     { Log("请选配置文件。"); return; }
        if (!Directory.Exists(saveDir)) { Log("保存目录不存在：" + saveDir); return; }
        if (!File.Exists(tpl))   { Log("模板文件不存在：" + tpl); return; }
        if (!File.Exists(cfg))   { Log("配置文件不存在：" + cfg); return; }

        RunBtn.IsEnabled = false;
        Log("开始生成...");
        System.Threading.Tasks.Task.Run(() =>
            Engine.Builder.BuildAll(cfg, tpl, saveDir)
        ).ContinueWith(t =>
        {
            RunBtn.IsEnabled = true;
            // On failure the config path is kept, so the user can rerun without browsing again.
            if (t.IsFaulted) { Log("出错：" + (t.Exception?.GetBaseException()?.Message ?? "未知")); return; }
            // BuildAll's result is a collection with Count; each item is logged as one generated
            // name.
            foreach (var n in t.Result) Log("已生成 " + n);
            Log("完成，共 " + t.Result.Count + " 个。");
            // Only the config box is cleared; template and save folder stay for the next batch.
            CfgBox.Text = "";
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Queues messages and appends one per 80 ms tick, stopping the timer when empty; call it only
    /// on the UI thread.
    /// </summary>
    private void Log(string msg)
    {
        _q.Enqueue(msg);
        if (_drain == null)
        {
            _drain = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _drain.Tick += (s, e2) =>
            {
                if (_q.Count > 0) { LogBox.AppendText(_q.Dequeue() + Environment.NewLine); LogBox.ScrollToEnd(); }
                else _drain.Stop();
            };
        }
        if (!_drain.IsEnabled) _drain.Start();
    }
}
