/*
 * Writes text or byte records to a log file that rotates daily, with a timestamp before each
 * record and a newline after it. Write calls only queue bytes in FileBuffer. Its callback,
 * ProcessData, writes them through the FileStream wrapper and, when a maximum size is set, moves
 * to the next numbered file once the position passes that size. A daily schedule at ResetTime
 * resets the sequence and rolls to the new date's file, and each roll first deletes this log's
 * files that fall outside KeepFileDays. Dispose stops the schedule, queues EndMark and waits for
 * Drained before closing the stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using FortifyFix;
using JalsaZo.Extension;
using Microsoft.Extensions.Logging;

namespace NX_LiteShareLibrary.LocalLog
{
    public class LocalLog : IDisposable
    {
        public static readonly long DefineFileMaxSize = 300000000;
        private readonly string Identify;
        private readonly int KeepFileDays;
        public readonly string FilePath;
        private readonly TimeSpan ResetTime;
        private EasyBlockingCollection<byte[]> FileBuffer;
        private readonly CancellationTokenSource ResetSchedule;
        /// <summary>
        /// ProcessData compares against this exact instance by reference, so only it ends the
        /// drain; an empty array passed to Write(byte[]) is a different object and is written as an
        /// empty record.
        /// </summary>
        private static readonly byte[] EndMark = new byte[0];
        private readonly ManualResetEventSlim Drained = new ManualResetEventSlim();

        private EasyLocker<FileStream> FileStream { get; set; } = new EasyLocker<FileStream>(null);
        public string FileName { get; private set; }
        private readonly long? FileMaxSize = null;

        private int FileSeq = 0;
        internal static readonly byte[] newLine = System.Text.Encoding.ASCII.GetBytes(Environment.NewLine);
        internal static readonly byte[] space = System.Text.Encoding.ASCII.GetBytes(" ");
        public System.Text.Encoding DefaultEncoding = null;

        /// <summary>
        /// new Localog
        /// </summary>
        /// <param name="FileName">儲存的檔名</param>
        /// <param name="keepDays">檔案保留天數</param>
        /// <param name="path"></param>
        public LocalLog(string fileName, int keepDays, string path) : this(fileName, keepDays, path, new TimeSpan())
        {
        }

        /// <summary>
        /// new Localog
        /// </summary>
        /// <param name="FileName">儲存的檔名</param>
        /// <param name="keepDays">檔案保留天數</param>
        /// <param name="resetTime">每日換檔時間 (預設0點)</param>
        /// <param name="path"></param>
        public LocalLog(string fileName, int keepDays, string path, TimeSpan resetTime) : this(fileName, keepDays, path, resetTime, null)
        {
        }

        /// <summary>
        /// new Localog
        /// </summary>
        /// <param name="FileName">儲存的檔名</param>
        /// <param name="keepDays">檔案保留天數</param>
        /// <param name="resetTime">每日換檔時間 (預設0點)</param>
        /// <param name="path"></param>
        /// <param name="fileMaxSize">檔案最大值(Byte)</param>
        public LocalLog(string fileName, int keepDays, string path, TimeSpan resetTime, long? fileMaxSize)
        {
            FileMaxSize = fileMaxSize;
            ResetTime = resetTime;
            FilePath = path;
            KeepFileDays = keepDays;
            // Characters that Windows forbids in file names become '_'. For example, "io/a:b"
            // becomes "io_a_b", which is then used as Identify and as the file prefix.
            var escapeName = fileName
                            .Replace('\\', '_')
                            .Replace('/', '_')
                            .Replace(':', '_')
                            .Replace('*', '_')
                            .Replace('?', '_')
                            .Replace('"', '_')
                            .Replace('>', '_')
                            .Replace('<', '_')
                            .Replace('|', '_');
            if (fileName != escapeName)
            {
                LogLevel.Warning.SysLog($"fileName[{fileName}]含有不合法字元,已替換為[{escapeName}]");
                fileName = escapeName;
            }
            Identify = fileName;
            // A failure to create the folder goes to FortifyEmpty and is not rethrown here; the
            // later File.Open in DisposeOldAndCreateNewStream would then throw, and that exception
            // is logged there.
            try
            {
                if (!Directory.Exists(path))
                {
                    FortifyDirectory.FixCreate_Directory(path);
                }
            }
            catch (Exception ex)
            {
                System.Ex.FortifyEmpty(ex);
            }

            if (fileMaxSize.HasValue)
            {
                // With a size limit, FindSeq picks up the highest sequence number already on disk
                // for the current file date, so a restart appends to the latest part instead of
                // going back to [00].
                FindSeq();
            }
            UpdateRawDataFile();
            // The roll runs inside FileStream.Execute, the same wrapper ProcessData writes
            // through, and FileSeq goes back to 0 so the new day's first file is [00].
            ResetSchedule = Schedule.Schedule.CreateAtTimePerDaySchedule($"{fileName} UpdateRawDataFile", resetTime, () =>
            {
                FileStream.Execute(_ =>
                {
                    FileSeq = 0;
                    UpdateRawDataFile();
                });
            }, logLevel: LogLevel.Information);

            // The buffer is created last, after the first file is already open.
            FileBuffer = new EasyBlockingCollection<byte[]>(ProcessData);
        }

        private void FindSeq()
        {
            DateTime fileDate = GetFileDate();
            string keepFileName = $"{Identify}_{fileDate:MM_dd}";
            var maxFileSeqs = FortifyDirectory.FixGet_Files(FilePath, keepFileName + "*.txt")
                .Select(x =>
                {
                    // With keepFileName "io_03_15", "io_03_15[02].txt" reduces to "02" and gives
                    // 2, while "io_03_15.txt" reduces to "", TryParse fails, and seq is 0.
                    int.TryParse(Path.GetFileName(x).Replace(keepFileName, "").Replace(".txt", "").Replace("[", "").Replace("]", ""), out int seq);
                    return seq;
                }).ToList();

            if (maxFileSeqs.Count > 0)
            {
                FileSeq = maxFileSeqs.Max();
            }
            else
            {
                FileSeq = 0;
            }
        }

        /// <summary>
        /// Record layout is 23 ASCII characters of local time, a space, the data and a newline.
        /// Each record is flushed so the file on disk stays current. The method is virtual so a
        /// subclass can change the layout.
        /// </summary>
        protected virtual void ProcessData(FileStream fileStream, byte[] data)
        {
            byte[] time = System.Text.Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"));
            fileStream.Write(time, 0, time.Length);
            fileStream.Write(space, 0, space.Length);
            fileStream.Write(data, 0, data.Length);
            fileStream.Write(newLine, 0, newLine.Length);
            fileStream.Flush();
        }
        protected void ProcessData(byte[] data)
        {
            if (data == EndMark)
            {
                Drained.Set();
                return;
            }
            // The position after the write serves as the file size, because the stream was placed
            // at its end when it was opened.
            long position = FileStream.Execute(stream =>
            {
                ProcessData(stream, data);
                return stream.Position;
            });

            if (FileMaxSize.HasValue)
            {
                // The check runs after the write, so a file can end above the limit by up to one
                // record. For example, with a limit of 1000, a record that moves the position from
                // 990 to 1030 stays in the current file, and the next record goes to a new one.
                if (position > FileMaxSize)
                {
                    FileStream.Execute(_ => UpdateRawDataFile());
                }
            }
        }

        public void Write(string data, System.Text.Encoding encoding)
        {
            FileBuffer.Add(encoding.GetBytes(data));
        }

        public void Write(string data)
        {
            // Encoding.ASCII turns every non-ASCII character into '?', so set DefaultEncoding or
            // pass an encoding for other text.
            Write(data, DefaultEncoding ?? System.Text.Encoding.ASCII);
        }

        public void Write(byte[] data)
        {
            FileBuffer.Add(data);
        }

        private void DeleteObsoleteData(DateTime fileDate)
        {
            try
            {
                LogLevel.Information.SysLogGroup(Identify, $"Start Delete Obsolete File, [{KeepFileDays}] Days");
                // The kept prefixes cover fileDate and the KeepFileDays-1 days before it. For
                // example, 5 days from March 15 keeps io_03_15 through io_03_11. With KeepFileDays
                // 0 the list is empty and every file of this log is deleted. Names carry no year,
                // so a file from the same month and day in an earlier year still counts as kept.
                var keepFileName = Enumerable.Range(0, KeepFileDays).Select(x => $"{Identify}_{fileDate.AddDays(-x):MM_dd}").ToList();
                // The regex limits deletion to names of the form Identify_MM_dd, an optional [n],
                // then .txt. Another log whose name continues past Identify with '_' and
                // non-digits is not touched.
                var ownFileName = new Regex($@"^{Regex.Escape(Identify)}_\d\d_\d\d(\[\d+\])?\.txt$");
                foreach (var filePath in Directory.GetFiles(FilePath, Identify + "_*.txt").Where(x => ownFileName.IsMatch(Path.GetFileName(x)) && !keepFileName.Any(n =>
                 {
                     var fileName = Path.GetFileName(x);
                     return fileName.StartsWith(n);
                 })))
                {
                    FortifyFile.FortifyDelete(filePath);
                    LogLevel.Information.SysLogGroup(Identify, "Delete " + Path.GetFileName(filePath));
                }
                LogLevel.Information.SysLogGroup(Identify, $"End Delete Obsolete File Success!");
            }
            catch (Exception ex)
            {
                ex.LogGroupException(Identify, "Delete Obsolete File");
            }
        }

        private void UpdateRawDataFile()
        {
            // Old files are deleted before the new stream is opened.
            DateTime fileDate = GetFileDate();
            DeleteObsoleteData(fileDate);
            DisposeOldAndCreateNewStream(fileDate);
        }

        private DateTime GetFileDate()
        {
            // With ResetTime 06:00, at 03:00 on the 15th the file date is the 14th; from 06:00 on
            // it is the 15th. The default zero ResetTime always gives today.
            var benchMark = DateTime.Today.Add(ResetTime);
            var now = DateTime.Now;
            return now >= benchMark ? now.Date : now.Date.AddDays(-1);
        }

        private void DisposeOldAndCreateNewStream(DateTime fileDate)
        {
            try
            {
                LogLevel.Information.SysLogGroup(Identify, "Start Change FileName!");
                // "D2" pads the number, so seq 3 gives "[03]". Without a limit there is no suffix
                // and one file is used per day.
                string seq = FileMaxSize.HasValue ? $"[{FileSeq:D2}]" : "";
                FileName = $"{Identify}_{fileDate:MM_dd}{seq}.txt";
                // OpenOrCreate plus moving to the end appends to an existing file, for example
                // after a restart. FileShare.Read lets others read the file while it is open.
                FileStream fs = File.Open($"{FilePath}{Path.DirectorySeparatorChar}{FileName}", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                fs.Position = fs.Length;
                LogLevel.Information.SysLogGroup(Identify, "End Change FileName! " + FileName);
                // The new stream is swapped in before the old one is flushed and disposed, so
                // writes go to the new file. FileSeq++ makes the next size roll use the next
                // number. If File.Open throws, the catch logs it and the old stream stays in use.
                var oldFileStream = FileStream.Execute(stream => stream);
                FileStream.Update(fs);
                oldFileStream?.SafeDispose(() => oldFileStream.Flush());
                FileSeq++;
            }
            catch (Exception ex)
            {
                ex.LogGroupException(Identify, "Change FileName Fail");
            }
        }

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The schedule is cancelled first so no daily roll swaps the stream during the
                    // drain.
                    ResetSchedule.SafeDispose(() => ResetSchedule.Cancel());
                    // EndMark queues behind pending data, and waiting on Drained makes sure
                    // earlier records are written before the stream is closed.
                    FileBuffer.Add(EndMark);
                    FileBuffer.SafeDispose();
                    Drained.Wait();
                    FileBuffer = null;
                    FileStream.Execute(stream =>
                    {
                        stream.SafeDispose(() => stream.Flush());
                    });
                    FileStream = null;
                }
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // 請勿變更此程式碼。請將清除程式碼放入 'Dispose(bool disposing)'
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
