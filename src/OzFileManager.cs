/*
 * Static helpers that turn file-system calls into a bool plus an error message, or a possibly
 * empty list, instead of exceptions. Listing failures are logged through OzLogger. Directory
 * creation failures are only returned to the caller, and OzLogger itself relies on ExeDir and
 * CreateDirIfNE for its log folder, so those two report errors without logging back into the
 * logger. The text helpers read and rewrite a whole stream as UTF-8 lines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ozeki
{
    public static class OzFileManager
    {
        private const string LogSource = "FileManager";

        /// <summary>
        /// Cached result of ExeDir. Once it is set, even to an empty string after a failure, later
        /// calls return it without looking again.
        /// </summary>
        private static string _exeDirCache;

        public static string ExeDir()
        {
            if (_exeDirCache != null) return _exeDirCache;
            var result = string.Empty;

            try
            {
                result = AppDomain.CurrentDomain.BaseDirectory;
                //make sure exedir ends with directory separator
                if (!string.IsNullOrEmpty(result))
                {
                    if (!result.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        result = result + Path.DirectorySeparatorChar;
                    }
                }
            }
            catch
            {
            }

            _exeDirCache = result;
            return _exeDirCache;
        }

        public static string InstallDir()
        {
            var progFolder = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
            return Path.Combine(progFolder, "Ozeki", "Install");
        }

        #region "Directory build/delete"

        /// <summary>
        /// Succeeds for an existing directory or after creating it along with any missing parent
        /// folders. On failure it returns false with the exception message in error, which is empty
        /// on success.
        /// </summary>
        public static bool CreateDirIfNE(string dir, out string error)
        {
            error = "";
            try
            {
                if (Directory.Exists(dir))
                {
                    return true;
                }

                Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }
        /// <summary>
        /// The non-recursive Directory.Delete throws for a directory with contents, so only an
        /// empty directory can be removed; a non-empty one comes back as false with the message. A
        /// missing directory counts as success.
        /// </summary>
        public static bool DeleteDirIfExists(string dir, out string error)
        {
            error = "";
            try
            {
                if (!Directory.Exists(dir))
                {
                    return true;
                }
                Directory.Delete(dir);
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns bare folder names, not full paths. GetDirectories runs before anything is added,
        /// so any failure leaves the list empty, and the error is logged.
        /// </summary>
        public static List<string> ListSubDirs(string searchDir)
        {
            var result = new List<string>();
            try
            {
                var di = new DirectoryInfo(searchDir);

                foreach (var dirInfo in di.GetDirectories())
                {
                    result.Add(dirInfo.Name);
                }
            }
            catch (Exception e)
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Cannot iterate through subdirectories of '" + searchDir + "'. " + e.Message);
            }

            return result;
        }

        #endregion

        #region "TXT file"

        public static List<string> ListFiles(string searchDir)
        {
            var result = new List<string>();
            try
            {
                var di = new DirectoryInfo(searchDir);

                foreach (var fileInfo in di.GetFiles())
                {
                    result.Add(fileInfo.Name);
                }
            }
            catch (Exception e)
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Cannot iterate through files of '" + searchDir + "'. " + e.Message);
            }

            return result;
        }

        public static void writeLinesToStream(FileStream fs, List<string> lines)
        {
            // Truncating and rewinding first means a stream left at its end by readTxtLines is
            // overwritten in place rather than appended to. Lines are joined without a trailing
            // newline, so ["a","b"] writes a, NewLine, b. UTF8.GetBytes adds no byte-order mark,
            // and the stream is neither flushed nor closed here.
            fs.SetLength(0);
            fs.Seek(0, SeekOrigin.Begin);//jump to start of stream.
            var all = String.Join(Environment.NewLine, lines);
            var data = System.Text.Encoding.UTF8.GetBytes(all);
            fs.Write(data, 0, data.Length);
        }

        public static List<string> readTxtLines(Stream stream)
        {
            var list = new List<string>();
            // The reader is not disposed, so the caller's stream stays open for a following
            // writeLinesToStream. ReadLine splits on \n, \r or \r\n and returns null only at end
            // of stream.
            var fileReader = new StreamReader(stream, System.Text.Encoding.UTF8);
            while (true)
            {
                var oneLine = fileReader.ReadLine();
                if (oneLine == null)
                {
                    break;
                }

                list.Add(oneLine);
            }
            return list;
        }


        #endregion

        #region "file access actions"

        public static bool Touch(string file, out string error)
        {
            return Touch(file, "Touched", out error);
        }

        public static bool Touch(string file, string content, out string error)
        {
            // The parent directory is created first. File.CreateText then replaces any existing
            // file with the content plus one line ending.
            if (!CreateDirIfNE(Path.GetDirectoryName(file), out error)) return false;
            try
            {
                using (StreamWriter writer = File.CreateText(file))
                {
                    writer.WriteLine(content);
                }

                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }

        #endregion


    }
}
