/*
 * Lets the user pick a CSV and a line count, then runs Engine.Split.SplitFile on a worker thread
 * and lists the part paths it returns. The result comes back through a continuation on the UI
 * context. All status text goes through Log, whose queue and timer put messages onto LogBox one at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CellTool.Controls;

/// <summary>拆分页：大 CSV 按行数拆成 -1/-2/… 多份，输出到源文件所在目录。</summary>
public partial class SplitPage : UserControl
{
    private DispatcherTimer? _drain;
    private readonly Queue<string> _q = new();

    public SplitPage() { InitializeComponent(); }

    private void SrcBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*", CheckFileExists = true };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            SrcBox.Text = dlg.FileName;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        string src = SrcBox.Text.Trim();
        if (src.Length == 0) { Log("请选择源 CSV 文件。"); return; }
        if (!File.Exists(src)) { Log("源文件不存在：" + src); return; }

        // Text that is not a positive invariant-format integer, such as "0", "-5" or "1,000",
        // keeps DefChunk; "500" gives 500.
        long chunk = Engine.Split.DefChunk;
        if (long.TryParse(ChunkBox.Text.Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long cw) && cw > 0)
            chunk = cw;

        RunBtn.IsEnabled = false;
        Log("拆分中，请稍候...");
        // GetFullPath runs first so that a relative entry still yields a folder, and the parts
        // land beside the source.
        string dstDir = Path.GetDirectoryName(Path.GetFullPath(src))!;
        System.Threading.Tasks.Task.Run(() => Engine.Split.SplitFile(src, dstDir, chunk))
            .ContinueWith(t =>
        {
            RunBtn.IsEnabled = true;
            if (t.IsFaulted) { Log("出错：" + (t.Exception?.GetBaseException()?.Message ?? "未知错误")); return; }
            foreach (var p in t.Result) Log("已生成 " + p);
            Log("完成，共 " + t.Result.Count + " 份。");
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Queued and shown one line per 80 ms tick; the timer stops itself when the queue is empty.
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
