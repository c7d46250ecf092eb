/*
 * Appends one line per call to a path fixed at construction, creating the folder first each time.
 * No file handle stays open between calls.
 */
using System;
using System.IO;

namespace ixvabex.Common
{
    /// <summary>
    /// Appends lines to the program's log file.
    /// </summary>
    public class Logger
    {
        public enum StateKind
        {
            Info,
            Error,
        }

        private readonly string path;

        public Logger(string path)
        {
            this.path = path;
        }

        public void Log(string text, StateKind kind, bool withTime)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // For example, Log("boom", StateKind.Error, true) appends the local time, a space,
            // then "Error: boom" and a newline; with false, only "Error: boom".
            File.AppendAllText(path, (withTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") : "") + kind + ": " + text + Environment.NewLine);
        }
    }
}
