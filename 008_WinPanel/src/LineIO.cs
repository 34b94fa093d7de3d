using System;
using System.IO;

namespace WinPanel
{
    /// <summary>
    /// Provide some line count and line number information to the default text reader
    /// (as we know how many lines the file will contain).
    /// </summary>
    public class LineReader : StreamReader
    {
        public LineReader(string fileName, Action<double> setProgress)
            : base(fileName)
        {
            FileName = fileName;
            _setProgress = setProgress;
            _lineCount = 0;
            // The whole file is read once up front only to count lines, so progress can be
            // reported as a percentage.
            using (var sr = new StreamReader(fileName))
            {
                while (sr.ReadLine() != null)
                    ++_lineCount;
            }
        }
        public override string ReadLine()
        {
            Line = base.ReadLine();
            ++LineNumber;
            _setProgress(100.0 * LineNumber / _lineCount);
            return Line;
        }
        public string FileName { get; }
        public string Line { get; private set; }
        public int LineNumber { get; private set; }
        private readonly int _lineCount;
        private readonly Action<double> _setProgress;
    }


    /// <summary>
    /// Provides some line number information to the default text writer.
    /// </summary>
    public class LineWriter : StreamWriter
    {
        public LineWriter(string fileName)
            : base(fileName)
        {
            // Starts at 1, so LineNumber is the number of the line about to be written.
            LineNumber = 1;
        }
        public override void WriteLine(string line)
        {
            base.WriteLine(line);
            ++LineNumber;
        }
        public int LineNumber { get; private set; }
    }
}
