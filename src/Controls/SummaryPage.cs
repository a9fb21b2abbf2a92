/*
 * Builds a metric checklist from Engine.Summary.Metrics and lets the user pick a folder. It then
 * runs Engine.Summary.Summarize on a worker thread with the checked keys. The continuation returns
 * to the UI context to re-enable the button and report the output path and the row count. Messages
 * go through a queue that a DispatcherTimer drains onto LogBox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace CellTool.Controls;

/// <summary>汇总页：把目录下各 _analyzed.csv 的注释头指标汇成 1.汇总.csv。</summary>
public partial class SummaryPage : UserControl
{
    private DispatcherTimer? _drain;
    private readonly Queue<string> _q = new();

    /// <summary>每个指标一个勾选框（显示中文名，Tag 存键），默认全选。</summary>
    public SummaryPage()
    {
        InitializeComponent();
        foreach (var m in Engine.Summary.Metrics)
            MetricsPanel.Children.Add(new CheckBox { Content = m.Cn, Tag = m.Key, IsChecked = true, Margin = new Thickness(0, 2, 12, 2) });
    }

    private void FolderBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Forms.FolderBrowserDialog();
        if (dlg.ShowDialog() == Forms.DialogResult.OK)
            FolderBox.Text = dlg.SelectedPath;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        string folder = FolderBox.Text.Trim();
        if (folder.Length == 0) { Log("请选分析目录。"); return; }
        if (!Directory.Exists(folder)) { Log("分析目录不存在：" + folder); return; }
        var picks = new List<string>();
        // Each child is cast to CheckBox, as the constructor fills the panel. Keys are collected
        // in panel order, which is Metrics order, and the tests show the summary's columns follow
        // the order of the key list.
        foreach (CheckBox cb in MetricsPanel.Children)
            if (cb.IsChecked == true) picks.Add((string)cb.Tag);
        // An empty selection stops here, before the button is disabled.
        if (picks.Count == 0) { Log("请至少勾选一个指标。"); return; }

        RunBtn.IsEnabled = false;
        System.Threading.Tasks.Task.Run(() => Engine.Summary.Summarize(folder, picks, null))
            .ContinueWith(t =>
        {
            RunBtn.IsEnabled = true;
            if (t.IsFaulted) { Log("出错：" + (t.Exception?.GetBaseException()?.Message ?? "未知错误")); return; }
            Log("汇总完成 -> " + t.Result.Out);
            Log("共汇总 " + t.Result.Rows.Count + " 个文件。");
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Queued and shown one line per 80 ms tick; the timer stops itself when the queue is empty.
    /// </summary>
    private void Log(string msg)
    {
        _q.Enqueue(msg);
        // The timer is built only once. Later calls just restart it, because the Tick handler
        // stops it whenever the queue runs dry.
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
