using ClosedXML.Excel;

namespace CellTool.Tests;

/// <summary>Writes the tester CSVs and temp folders the engine tests run on.</summary>
internal static class TestData
{
    public const string Head = "Time[s],Current[A],Voltage[V],Temp[°C]";

    /// <summary>
    /// One row a second: 20 A from t=5 to t=end, 3.5 V under load with a 3.2 V trough at t=10,
    /// 4.0 V at rest; the temperature climbs 0.5 °C/s from 25 °C during the discharge.
    /// </summary>
    public static string Row(int t, int end = 40)
    {
        double a = t >= 5 && t <= end ? 20 : 0;
        double v = t == 10 ? 3.2 : a > 0 ? 3.5 : 4.0;
        double c = 25 + 0.5 * Math.Clamp(t - 5, 0, end - 5);
        return FormattableString.Invariant($"{t},{a},{v},{c}");
    }

    public static string Csv(int from, int to, int end = 40, string head = Head)
        => head + "\n" + string.Join("\n", Enumerable.Range(from, to - from + 1).Select(t => Row(t, end))) + "\n";

    /// <summary>One temp folder a test run, removed when the run ends.</summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "celltool-" + Guid.NewGuid().ToString("N"));

    static TestData() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (Directory.Exists(Root)) Directory.Delete(Root, true); };

    public static string Dir()
    {
        var d = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Write(string dir, string name, string text)
    {
        var p = Path.Combine(dir, name);
        File.WriteAllText(p, text);
        return p;
    }

    /// <summary>Saves a one-sheet workbook filled by <paramref name="fill"/>.</summary>
    public static string Book(string dir, string name, Action<IXLWorksheet> fill)
    {
        var p = Path.Combine(dir, name);
        using var b = new XLWorkbook();
        fill(b.AddWorksheet("s"));
        b.SaveAs(p);
        return p;
    }

    /// <summary>Parses the engine's "k=v k=v" result text.</summary>
    public static Dictionary<string, string> Kv(string res)
        => res.Split(' ').Where(t => t.IndexOf('=') > 0).ToDictionary(t => t[..t.IndexOf('=')], t => t[(t.IndexOf('=') + 1)..]);
}
