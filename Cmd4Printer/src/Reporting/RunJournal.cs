using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Cmd4Printer.Reporting
{
    /// <summary>
    /// Per-run journal: entries are appended as JSON lines and the file is deleted when the run is disposed.
    /// </summary>
    public sealed class RunJournal : IDisposable
    {
        private readonly string _path;

        /// <summary>
        /// Any failure to create the folder leaves _path null, which turns Write and Dispose into
        /// no-ops instead of failing the run.
        /// </summary>
        public RunJournal(string runId)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cmd4Printer", "journal");
            try
            {
                Directory.CreateDirectory(folder);
                _path = Path.Combine(folder, runId + ".jsonl");
            }
            catch { _path = null; }
        }

        public void Write(params object[] entry)
        {
            if (_path == null) return;
            // Each call opens and appends to the file, so entries already written survive a crash
            // mid-run.
            try { File.AppendAllText(_path, JsonConvert.SerializeObject(entry) + Environment.NewLine, new UTF8Encoding(false)); }
            catch { /* journal best-effort */ }
        }

        /// <summary>
        /// Deleted on Dispose, so a journal file left on disk marks a run that did not end
        /// normally.
        /// </summary>
        public void Dispose()
        {
            if (_path == null) return;
            try { File.Delete(_path); } catch { }
        }
    }
}
