/*
 * Streams a text file line by line into baseName-1.csv, baseName-2.csv and so on, each holding at
 * most chunk lines. Every line counts, comment and header lines included, and the header is not
 * repeated in later parts.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CellTool.Engine;

/// <summary>超大 csv 按 N 行拆分为 -1/-2/… 多份（流式读写）。</summary>
public static class Split
{
    public const long DefChunk = 1_000_000L;   // 每份最多 100 万行

    /// <returns>生成的文件完整路径列表</returns>
    public static List<string> SplitFile(string src, string dstDir, long chunk, string? baseName = null)
    {
        if (!File.Exists(src)) throw new FileNotFoundException(src);
        Directory.CreateDirectory(dstDir);
        if (string.IsNullOrEmpty(baseName)) baseName = Path.GetFileNameWithoutExtension(src);

        var outs = new List<string>();
        int part = 1;
        long rowsInPart = 0;
        StreamWriter? w = null;
        string? curPath = null;

        try
        {
            using var rd = new StreamReader(src, Encoding.UTF8, true);
            string? line;
            while ((line = rd.ReadLine()) != null)
            {
                // rowsInPart counts all lines and is never reset, so a new part opens every chunk
                // lines: chunk 3 with 7 lines gives parts of 3, 3 and 1. A chunk of 0 throws
                // DivideByZeroException.
                if (rowsInPart % chunk == 0)
                {
                    if (w != null)
                    {
                        w.Dispose(); w = null;
                        outs.Add(curPath!);
                    }
                    curPath = Path.Combine(dstDir, baseName + "-" + part + ".csv");
                    // 带 BOM，表格直接双击打开不乱码
                    w = new StreamWriter(curPath, false, new UTF8Encoding(true))
                    { NewLine = "\n" };  // 统一 LF
                    part++;
                }
                w!.WriteLine(line);
                rowsInPart++;
            }
        }
        finally
        {
            // Closes and records the last part even when reading fails; an empty source yields no
            // parts.
            if (w != null)
            {
                w.Dispose();
                outs.Add(curPath!);
            }
        }
        return outs;
    }
}
