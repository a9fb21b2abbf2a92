/*
 * Converts and analyses every file in one folder through Engine.Batch.RunFolder, passing that
 * folder as both input and output. Run_Click reads an optional chunk size and passes the
 * Engine.Analysis defaults. Per-item progress comes back through PushLive, which writes straight
 * to the log. Start and finish messages go through the timer-drained Log queue, so live lines can
 * appear before an earlier queued message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace CellTool.Controls;

/// <summary>批量页：转换 + 分析（输入目录 = 分析目录）。</summary>
public partial class BatchPage : UserControl
{
    private DispatcherTimer? _drain;
    private readonly Queue<string> _q = new();

    public BatchPage() { InitializeComponent(); }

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

        // The default is kept when the box is not a positive integer; for example, "0" or "abc"
        // both give Engine.Split.DefChunk.
        long chunk = Engine.Split.DefChunk;
        if (long.TryParse(ChunkBox.Text.Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long cw) && cw > 0)
            chunk = cw;

        RunBtn.IsEnabled = false;
        Log("处理中，请稍候...");
        // Exceptions from RunFolder are not caught here, so failure shows up as t.IsFaulted in the
        // continuation.
        System.Threading.Tasks.Task.Run(() => Engine.Batch.RunFolder(folder, folder, chunk,
                Engine.Analysis.DefAmplitude, Engine.Analysis.DefAnchorThreshold, Engine.Analysis.DefAnchorRun,
                Engine.Analysis.DefAnchorBackRows, Engine.Analysis.DefWindowSeconds, Engine.Analysis.DefPadRows,
                r => PushLive(r)))
            .ContinueWith(t =>
        {
            RunBtn.IsEnabled = true;
            if (t.IsFaulted) Log("出错：" + (t.Exception?.GetBaseException()?.Message ?? "未知错误"));
            else Log("全部完成。");
            // The folder is cleared and the chunk box reset after success and after failure alike.
            // The reset uses the literal "1000000", not DefChunk.
            FolderBox.Text = "";
            ChunkBox.Text = "1000000";
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>工作线程中安全写入日志（直写，不走 Timer 队列）。</summary>
    private void PushLive(string msg)
    {
        // The lambda captures msg so it can run on the UI thread.
        Action a = () =>
        {
            LogBox.AppendText(msg + Environment.NewLine);
            LogBox.ScrollToEnd();
        };
        // Dispatcher.Invoke blocks the worker until the line is appended, keeping progress lines
        // in call order.
        if (Dispatcher.CheckAccess()) a();
        else Dispatcher.Invoke(a);
    }

    /// <summary>
    /// Same queued, 80 ms-per-line logging as the other pages; call it only on the UI thread.
    /// </summary>
    private void Log(string msg)
    {
        _q.Enqueue(msg);
        if (_drain == null)
        {
            _drain = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _drain.Tick += (s, e2) =>
            {
                if (_q.Count > 0)
                {
                    LogBox.AppendText(_q.Dequeue() + Environment.NewLine);
                    LogBox.ScrollToEnd();
                }
                else _drain.Stop();
            };
        }
        if (!_drain.IsEnabled) _drain.Start();
    }
}
