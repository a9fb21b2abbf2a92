/*
 * Runs a single-file analysis from a chosen CSV and shows its results in a log box. Run_Click
 * checks seven parameter boxes, then calls Engine.Analysis.Analyze on a worker thread. A
 * continuation on the UI thread splits the returned string into key=value pairs and logs each
 * named field. Log feeds a queue that a timer empties one line per tick, so messages appear
 * gradually.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CellTool.Controls;

/// <summary>单域页：分析（直接调用引擎）。</summary>
public partial class AnalyzePage : UserControl
{
    /// <summary>
    /// Created on the first Log call and reused afterwards. It stops itself whenever the queue is
    /// empty.
    /// </summary>
    private DispatcherTimer? _drain;
    private readonly Queue<string> _q = new();

    public AnalyzePage() { InitializeComponent(); }

    private void SrcBrowse_Click(object sender, RoutedEventArgs e)
    {
        // With CheckFileExists set, the dialog will not accept a name for a file that does not
        // exist.
        var dlg = new OpenFileDialog { Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*", CheckFileExists = true };
        if (dlg.ShowDialog(Window.GetWindow(this)) == true)
            SrcBox.Text = dlg.FileName;
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        string src = SrcBox.Text.Trim();
        if (src.Length == 0) { Log("请选择源 CSV 文件。"); return; }
        // The double fields are parsed with InvariantCulture and NumberStyles.Float, so '.' is the
        // decimal point on any locale. "1,5" fails and logs the matching message.
        if (!double.TryParse(AmpBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double amp)) { Log("起峰电流_A 需为数字。"); return; }
        if (!double.TryParse(AthrBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double athr)) { Log("回落电流_A 需为数字。"); return; }
        if (!double.TryParse(WsecBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double wsec)) { Log("波谷窗口_s 需为数字。"); return; }
        if (!double.TryParse(ArunBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double arun)) { Log("回落稳定_s 需为数字。"); return; }
        if (!double.TryParse(JitterBox.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double jitter)) { Log("起峰波动 需为数字。"); return; }
        // The integer fields use int.TryParse without a culture, so they follow the current
        // culture, unlike the doubles above.
        if (!int.TryParse(PadBox.Text.Trim(), out int pad)) { Log("起峰垫行 需为整数。"); return; }
        if (!int.TryParse(PadAfterBox.Text.Trim(), out int padAfter)) { Log("回落垫行 需为整数。"); return; }

        // The button stays disabled until the continuation runs, so a second analysis cannot start
        // meanwhile.
        RunBtn.IsEnabled = false;
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Any exception becomes an "ERROR: " string, so the task completes normally and
                // t.Result can be read without throwing.
                return Engine.Analysis.Analyze(src, null, amp, athr, arun, null, wsec, jitter, pad, padAfter);
            }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }).ContinueWith(t =>
        {
            RunBtn.IsEnabled = true;
            string res = t.Result;
            // Error and warning results are logged verbatim and nothing is parsed; SrcBox keeps
            // its path so the user can retry.
            if (res.StartsWith("ERROR:") || res.StartsWith("WARNING:")) { Log(res); return; }
            var kv = new Dictionary<string, string>();
            // Each space-separated token is split at its first '='. For example, "startTime=1.2
            // endTime=3.4" gives kv["startTime"]="1.2". Tokens with no '=' or a leading '=' are
            // skipped, and a repeated key keeps its last value.
            foreach (var tok in res.Split(' '))
            {
                int eq = tok.IndexOf('=');
                if (eq > 0) kv[tok[..eq]] = tok[(eq + 1)..];
            }
            // For "D:\data\run1.csv" this gives "D:\data\run1_analyzed.csv". It is built from the
            // source name, not read from the result.
            string outPath = Path.Combine(Path.GetDirectoryName(src)!,
                Path.GetFileNameWithoutExtension(src) + "_analyzed.csv");
            Log("分析完成 -> " + outPath);
            Log("  起峰时间_s = " + Get(kv, "startTime"));
            Log("  回落时间_s = " + Get(kv, "endTime"));
            Log("  放电时长_s = " + Get(kv, "duration"));
            Log("  波谷电压_v = " + Get(kv, "troughV"));
            Log("  波谷时间_s = " + Get(kv, "troughTime"));
            Log("  最高温度_t = " + Get(kv, "maxTemp"));
            Log("  截止电压_v = " + Get(kv, "endVoltage"));
            Log("  截止温度_t = " + Get(kv, "endTemp"));
            Log("  温升速率_t/s = " + Get(kv, "riseRate"));
            // The source box is cleared only after a result that was neither error nor warning.
            SrcBox.Text = "";
        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// A key missing from the result logs as an empty value rather than throwing.
    /// </summary>
    private static string Get(Dictionary<string, string> kv, string key)
        => kv.TryGetValue(key, out var v) ? v : "";

    /// <summary>可折叠参数面板：点击标题切换显隐。</summary>
    private void ToggleParams_Click(object sender, RoutedEventArgs e)
    {
        // Anything not Visible, including Hidden, counts as closed, so a click opens it.
        bool show = ParamsBody.Visibility != Visibility.Visible;
        ParamsBody.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ParamsArrow.Text = show ? "▾" : "▸";
    }

    /// <summary>
    /// Queues the message instead of writing it at once. Each 80 ms tick appends one line, so ten
    /// messages take about 0.8 s to appear. Queue and timer are not thread-safe and belong to the
    /// calling thread's dispatcher, so call this only from the UI thread.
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
        // Restarts a timer that stopped itself after draining an earlier batch.
        if (!_drain.IsEnabled) _drain.Start();
    }
}
