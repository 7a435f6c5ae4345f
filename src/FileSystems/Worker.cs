/*
 * Downloads one file, named by its path relative to the file system root, from ResServer under
 * /bfs/ into a temp directory, then moves it into place under Root. Run returns at once when the
 * file already exists; otherwise it starts the download or waits on the one already running. work
 * retries after a delay that grows by one second per failed attempt. DownloadedSize and Speed
 * expose progress that Updater sums for its statistics.
 */
using Blaze.Logging;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Blaze.FileSystems
{
    public class Worker
    {
        private static readonly Log mLog = LogManager.GetLogger(typeof(FileSystem));
        private byte[] mBuffer;
        private CancellationTokenSource mCancelSource;
        private readonly FileSystem mFileSystem;
        private readonly string mFullPath;
        private readonly string mRelativePath;
        private string mResServer;
        private Task mTask;
        private string mTempDir;

        public int DownloadedSize { get; private set; }

        public string ResServer {
            get {
                if (mResServer == null) {
                    mResServer = AppConfigManager.Get<AppConfig>().res_server;
                }

                return mResServer;
            }
            set { mResServer = value; }
        }

        public int Speed { get; private set; }

        public string TempDir {
            get {
                if (mTempDir == null) {
                    mTempDir = mFileSystem.GetTempPath("worker");
                }

                return mTempDir;
            }
        }

        public Worker(FileSystem fs, string relativePath)
        {
            mFileSystem = fs;
            mRelativePath = relativePath;
            // Same path as dst in work, so Run's existence check finds the moved file.
            mFullPath = fs.Root + "/" + relativePath;
        }

        public async Task<string> Run()
        {
            if (File.Exists(mFullPath)) {
                return mFullPath;
            }

            // A new download starts when none has run yet or the last one failed or was cancelled.
            if (mTask == null || mTask.IsCanceled || mTask.IsFaulted) {
                mTask = work();
                await mTask;
                return mFullPath;
            }

            // A second caller polls rather than awaiting, then clears mTask so a later call starts
            // afresh if the file is still missing, and meets the download's failure or cancellation.
            var task = mTask;
            while (!task.IsCompleted) {
                await Task.Yield();
            }

            mTask = null;
            await task;

            return mFullPath;
        }

        private byte[] getBuffer()
        {
            // every task should hold a inuniqe buffer
            if (mBuffer == null) {
                // 81920 bytes per read; the field is cleared after every attempt, so each attempt
                // allocates afresh.
                mBuffer = new byte[81920];
            }

            return mBuffer;
        }

        private async Task<string> work()
        {
            mCancelSource = new CancellationTokenSource();
            var url = ResServer + "/bfs/" + mRelativePath;
            var tempDst = TempDir + "/bfs/" + mRelativePath;
            var dst = mFileSystem.Root + "/" + mRelativePath;
            // One counter serves 404s, network errors and disk errors alike: the delays run 1, 2,
            // 3 seconds and so on.
            var retry = 0;

            FileUtility.EnsureParentDirectory(tempDst);

            while (true) {
                try {
                    // Progress restarts at zero on every attempt.
                    DownloadedSize = 0;

                    var req = WebRequest.Create(new Uri(url));
                    req.Method = "GET";
                    var resp = (HttpWebResponse)await req.GetResponseAsync();
                    // A 404 that arrives as a response is retried with no limit, waiting retry
                    // seconds each time.
                    if (resp.StatusCode == HttpStatusCode.NotFound) {
                        mLog.Warn(string.Format("[Worker]下载异常：{0} {1}", resp.StatusCode, url));
                        await Task.Delay((++retry) * 1000, mCancelSource.Token);
                        continue;
                    }

                    if (resp.StatusCode != HttpStatusCode.OK) {
                        var errorMsg = string.Format("[Worker]下载失败：{0} {1}", resp.StatusCode, url);
                        mLog.Error(errorMsg);
                        throw new ApplicationException(errorMsg);
                    }

                    using (var stream = resp.GetResponseStream()) {
                        // FileMode.Create truncates any partial file an earlier attempt left.
                        using (var fs = File.Open(tempDst, FileMode.Create)) {
                            var buffer = getBuffer();
                            var beginTime = DateTime.Now;
                            int bytesRead;
                            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, mCancelSource.Token)) > 0) {
                                await fs.WriteAsync(buffer, 0, bytesRead, mCancelSource.Token);
                                DownloadedSize += bytesRead;
                                var elapsedTime = (DateTime.Now - beginTime).TotalSeconds;
                                if (elapsedTime > 0) {
                                    // Based on the last chunk only: 81920 bytes read 0.5 s after
                                    // the previous chunk gives 163840.
                                    Speed = (int)(bytesRead / elapsedTime); // byte per second avg
                                }

                                beginTime = DateTime.Now;
                            }

                            // Zero once finished, so completed workers add nothing to Updater's
                            // total speed.
                            Speed = 0;

                            await fs.FlushAsync(mCancelSource.Token);
                        }
                    }

                    FileUtility.EnsureParentDirectory(dst);
                    // File.Move throws when the target exists, so an old copy is removed first.
                    if (File.Exists(dst)) {
                        File.Delete(dst);
                    }

                    File.Move(tempDst, dst);

                    return dst;
                } catch (WebException ex) {
                    // The first three failures of any kind are retried; timeouts, keep-alive
                    // failures and receive failures are retried at any count.
                    if (retry < 3
                        || ex.Status == WebExceptionStatus.Timeout
                        || ex.Status == WebExceptionStatus.KeepAliveFailure
                        || ex.Status == WebExceptionStatus.ReceiveFailure) {
                        mLog.Warn(string.Format("[Worker]下载异常（重试={0}）：{1} {2} {3}", retry, ex.Status, url, ex.StackTrace));
                        await Task.Delay((++retry) * 1000, mCancelSource.Token);
                        continue;
                    }

                    var errorMsg = string.Format("[Worker]下载失败：{0} {1}", ex.Status, url);
                    mLog.Error(errorMsg);
                    throw new ApplicationException(errorMsg);
                } catch (IOException ex) {
                    // Disk errors are retried only while the shared counter is below 3.
                    if (retry < 3) {
                        mLog.Warn(string.Format("[Worker]落地异常（重试={0}）：{1} {2} {3}", retry, ex.Message, url, ex.StackTrace));
                        await Task.Delay((++retry) * 1000, mCancelSource.Token);
                        continue;
                    }

                    var errorMsg = "[Worker]落地失败：" + ex.Message + " " + url;
                    mLog.Error(errorMsg);
                    throw new ApplicationException(errorMsg);
                } catch (Exception ex) {
                    // Anything else, including the ApplicationException thrown above for a non-OK
                    // status, is logged here and rethrown without retry.
                    var errorMsg = "[Worker]其他异常：" + ex.GetType().Name + " " + ex.Message + " " + url + " " + ex.StackTrace;
                    mLog.Error(errorMsg);
                    throw;
                } finally {
                    // release memory if needed
                    mBuffer = null;
                }
            }
        }
    }
}
