/*
 * Appends formatted log lines to one file and keeps that file bounded. The file is trimmed at
 * construction and before each append: once it is larger than MaxSizeBytes, only its last three
 * quarters of that limit are kept. Every write, read and clear takes one static lock, so all
 * instances in the process take turns on file access. SessionStart adds an empty separator line
 * only when the file already holds data.
 */
using System;
using System.IO;

namespace Quatetec.Util
{
public class FileLogTarget : StreamLogTarget
{
    /// <summary>
    /// Static, so it is shared by every FileLogTarget, including instances that write to different
    /// paths.
    /// </summary>
    private static readonly object s_lock = new object();

    public string FilePath { get; }

    public int MaxSizeBytes { get; set; } = 512 * 1024;

    private const double TRIM_RETAIN_RATIO = 0.75;

    private int TrimTargetBytes
    {
        get
        {
            // A zero or negative limit turns trimming off, because TruncateIfOversized returns
            // early when the target is 0.
            if (MaxSizeBytes <= 0)
                return 0;
            // Example: the default limit of 524288 bytes gives a retained size of 393216 bytes.
            return (int)(MaxSizeBytes * TRIM_RETAIN_RATIO);
        }
    }

    public FileLogTarget(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("filePath must not be empty", "filePath");
        FilePath = filePath;
        string dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        TruncateIfOversized();
    }

    public override void SessionStart(string versionInfo)
    {
        if (File.Exists(FilePath))
        {
            FileInfo fi = new FileInfo(FilePath);
            if (fi.Length > 0)
                WriteRaw("");
        }
    }

    protected override void WriteLine(string formattedLine)
    {
        WriteRaw(formattedLine);
    }

    private void WriteRaw(string line)
    {
        lock (s_lock)
        {
            // Checked before every append, so the file can go past MaxSizeBytes only by the line
            // being written now.
            TruncateIfOversized();
            using (StreamWriter sw = File.AppendText(FilePath))
            {
                sw.WriteLine(line);
            }
        }
    }

    private void TruncateIfOversized()
    {
        try
        {
            int targetSize = TrimTargetBytes;
            if (targetSize <= 0)
                return;
            FileInfo fi = new FileInfo(FilePath);
            // Trims only above the limit, but then down to the smaller target, so the next few
            // writes do not trim again.
            if (fi.Exists && fi.Length > MaxSizeBytes)
                TruncateStart(FilePath, targetSize);
        }
        catch (Exception)
        {
            // fail silent per convention
        }
    }

    private static void TruncateStart(string fileName, int trimSize)
    {
        using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
        {
            if (fileStream.Length <= trimSize)
                return;
            // The cut is made by bytes, not by lines, so the kept part can start in the middle of
            // a line.
            fileStream.Seek(-trimSize, SeekOrigin.End);
            byte[] cache = new byte[trimSize];
            int offset = 0;
            // Read may return fewer bytes than asked for, so this loops until the whole tail is
            // buffered. A zero-byte read means the file shrank; the throw is swallowed by
            // TruncateIfOversized.
            while (offset < trimSize)
            {
                int n = fileStream.Read(cache, offset, trimSize - offset);
                if (n == 0)
                    throw new EndOfStreamException();
                offset = offset + n;
            }
            // Shortens the file first, then overwrites it from the start with the buffered tail.
            fileStream.SetLength(trimSize);
            fileStream.Position = 0;
            fileStream.Write(cache, 0, trimSize);
        }
    }

    public string ReadAll()
    {
        lock (s_lock)
        {
            // A missing file reads as an empty string.
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
        }
    }

    public void Clear()
    {
        lock (s_lock)
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
    }
}
}
