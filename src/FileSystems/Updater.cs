/*
 * Brings local files up to date with the server from named index files. Add collects index names,
 * Start either runs the update or queues it, and the caller watches State, IsDone and
 * GetStatistics. A static count lets at most two updaters run at once; the rest wait in a static
 * queue, and each finished run starts the next queued one that was not stopped. run reads or
 * downloads each index and finds the entries whose objects are missing locally. It then waits in
 * Pending for Confirm unless Silent, downloads those files through Workers with at most
 * MaxParallel in flight, and verifies them, ending in Success, Fail, or Idle after a Stop. State
 * is written from the background task and read by the caller without locking.
 */
using Blaze.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Blaze.FileSystems
{
    /// <summary>
    ///   强归口的异步下载服务
    ///   所有设计成强归口是为了考虑手机环境
    /// </summary>
    public class Updater
    {
        /// <summary>
        ///   最大worker并发数
        /// </summary>
        private const int mMaxWorkerCount = 2;

        /// <summary>
        ///   当前执行中的Updater数
        /// </summary>
        private static int mWorkingCount;

        private static readonly Log mLog = LogManager.GetLogger(typeof(Updater));

        /// <summary>
        ///   等待工作中的Updater
        /// </summary>
        private static readonly ConcurrentQueue<Updater> mQueuedUpdaters
            = new ConcurrentQueue<Updater>();

        /// <summary>
        ///   取消主工作的令牌
        /// </summary>
        private CancellationTokenSource mCancelSource;

        /// <summary>
        ///   主文件系统
        /// </summary>
        private readonly FileSystem mFileSystem;

        /// <summary>
        ///   需要更新的索引文件
        /// </summary>
        private readonly HashSet<string> mIndexNames = new HashSet<string>();

        /// <summary>
        ///   主工作
        /// </summary>
        private Task mMainTask;

        /// <summary>
        ///   当前更新的总数据量
        /// </summary>
        private int mTotalSize;

        /// <summary>
        ///   是否确认更新
        /// </summary>
        private bool mConfirmed;

        /// <summary>
        ///   自用的具体worker
        /// </summary>
        private ConcurrentBag<Worker> mWorkers = new ConcurrentBag<Worker>();

        /// <summary>
        /// Cached server address, filled from AppConfig on the first read of ResServer unless it
        /// was set before.
        /// </summary>
        private string mResServer;


        /// <summary>
        ///   是否更新完成（包括成功及失败）
        /// </summary>
        public bool IsDone
        {
            get
            {
                // Idle, as after Stop, does not count as done.
                return State == Statement.Fail
                       || State == Statement.Success;
            }
        }

        /// <summary>
        ///   当前状态
        /// </summary>
        public Statement State { get; private set; }

        /// <summary>
        ///   网络超时时间
        /// </summary>
        public int Timeout { get; set; } = 15 * 1000;

        /// <summary>
        ///   最大并行数
        /// </summary>
        public int MaxParallel { get; set; } = 5;

        public Updater(FileSystem fs = null)
        {
            // A null argument falls back to FileSystem.Default.
            mFileSystem = fs ?? FileSystem.Default;
        }

        /// <summary>
        ///   监管下载索引文件
        /// </summary>
        public void Add(string indexName)
        {
            // A name added twice is kept once; run reads the whole set when it begins.
            mIndexNames.Add(indexName);
        }

        /// <summary>
        ///   确认更新
        /// </summary>
        public void Confirm()
        {
            // Start resets the flag to Silent, so a Confirm made before Start is lost; only a
            // Confirm after Start lets a Pending run go on.
            mConfirmed = true;
        }

        /// <summary>
        ///   输出运行时内部数据
        /// </summary>
        public string Dump()
        {
            return string.Format("State:{0} MainTask:{1} STA:{2}"
                                 , State
                                 , mMainTask == null
                                         ? "null"
                                         : mMainTask.Status.ToString()
                                 , GetStatistics()
                                );
        }

        /// <summary>
        ///   获取统计值
        /// </summary>
        public Statistics GetStatistics()
        {
            // Sums over the object downloads of the current run; index downloads are not counted.
            int speed = 0;
            var downloadedSize = 0;
            foreach (var worker in mWorkers)
            {
                downloadedSize += worker.DownloadedSize;
                // Worker.Speed is bytes per second from each worker's last chunk; finished workers
                // report 0.
                speed += worker.Speed;
            }

            int estimatedRemainTime;
            if (State != Statement.Download)
            {
                estimatedRemainTime = 0;
            }
            else
            {
                if (speed == 0)
                {
                    estimatedRemainTime = -1; // 暂无法预估
                }
                else
                {
                    var remainSize = mTotalSize - downloadedSize;
                    // Integer division: 6,000,000 remaining at 200,000 per second gives 30; -1
                    // means there is no speed to estimate from.
                    estimatedRemainTime = remainSize / speed;
                }
            }

            return new Statistics
            {
                DownloadedSize = downloadedSize,
                EstimatedRemainTime = estimatedRemainTime,
                Speed = speed,
                TotalSize = mTotalSize
            };
        }

        /// <summary>
        ///   启动统一更新任务
        /// </summary>
        public void Start()
        {
            // Taken with the finally block of run, so no updater is queued after the queue drained.
            lock (mQueuedUpdaters)
            {
                // A Stop while queued only marks QueuedStop and leaves the updater in the queue;
                // the next Start clears the mark, so it starts in its turn.
                if (State == Statement.QueuedStop)
                {
                    State = Statement.Queued;
                    return;
                }

                // Only Idle, Fail or Success may start; restarting while Queued, Fetch, Pending,
                // Download or Check throws.
                if (State != Statement.Idle
                    && State != Statement.Fail
                    && State != Statement.Success)
                {
                    throw new InvalidOperationException();
                }

                // Silent updaters skip the Pending wait, because they count as confirmed from the
                // start.
                mConfirmed = Silent;
                // mMaxWorkerCount limits running updaters, not downloads: with two running, a
                // third waits in the queue as Queued.
                if (mWorkingCount >= mMaxWorkerCount)
                {
                    State = Statement.Queued;
                    mQueuedUpdaters.Enqueue(this);
                }
                else
                {
                    doWork();
                }
            }
        }

        /// <summary>
        ///   停止，若此时下在下载文件则会停止
        /// </summary>
        public void Stop()
        {
            if (State == Statement.Queued)
            {
                State = Statement.QueuedStop;
                return;
            }

            // Nothing is running: a Stop before the first Start, or after the run ended, just
            // resets to Idle.
            if (mMainTask == null || mMainTask.IsCanceled || mMainTask.IsCompleted || mMainTask.IsFaulted)
            {
                State = Statement.Idle;
                return;
            }

            // Cancels the token that the Pending wait, the semaphore wait and the final WaitAll
            // observe; State is set to Idle right away, without waiting for run to stop.
            mCancelSource.Cancel();
            State = Statement.Idle;
        }


        /// <summary>
        /// Two steps: the index under indexes/ is fetched, its bytes are hashed to find its object
        /// under objects/, which is fetched too, and the index is then read back through the file
        /// system. Worker.Run returns at once for a file already on disk.
        /// </summary>
        private async Task<IndexFile> downloadIndexFile(string indexName)
        {
            var indexFilePath = await getWorker("indexes/" + indexName).Run();
            var hashedIndexFilePath = IndexFile.GetHashedPath(File.ReadAllBytes(indexFilePath));
            await getWorker("objects/" + hashedIndexFilePath).Run();
            return mFileSystem.ReadIndex(indexName);
        }

        private void doWork()
        {
            // Raised before the task starts and lowered in run's finally block, which also hands
            // the slot to the next queued updater.
            Interlocked.Increment(ref mWorkingCount);
            mCancelSource = new CancellationTokenSource();
            mMainTask = Task.Factory
                            .StartNew(run, mCancelSource.Token)
                            .ContinueWith(t =>
                                          {
                                              mLog.Info("校验task是否失败");
                                              // Marks Fail only for a faulted task; a cancelled or
                                              // completed one keeps the State that run left.
                                              if (t.Status == TaskStatus.Faulted)
                                              {
                                                  mLog.Error(string.Format("[Updater]执行异常：{0}", t.Exception));
                                                  State = Statement.Fail;
                                              }
                                          }
                                         );
        }

        private Worker getWorker(string relativePath)
        {
            var worker = mFileSystem.GetWorker(relativePath);
            // Each worker gets this updater's server and is kept in mWorkers so GetStatistics can
            // sum its progress.
            worker.ResServer = ResServer;
            mWorkers.Add(worker);
            return worker;
        }

        private void run()
        {
            // Reset per run, so a restart after Fail or Success recomputes the size.
            mTotalSize = 0;

            var indexFiles = new List<IndexFile>();
            var pendingTasks = new List<Task<IndexFile>>();
            // check indicated index file exist
            foreach (var indexName in mIndexNames)
            {
                var indexFile = mFileSystem.ReadIndex(indexName);
                if (indexFile == null)
                {
                    // The download starts at once; the tasks are collected and waited on together
                    // below.
                    pendingTasks.Add(downloadIndexFile(indexName));
                }
                else
                {
                    indexFiles.Add(indexFile);
                }
            }

            mLog.Info(string.Format("[Updater]任务启动，已下载索引={0} 待下载索引={1}", indexFiles.Count, pendingTasks.Count));

            State = Statement.Fetch;

            try
            {
                // Timeout is in milliseconds, 15 seconds by default, and covers all index
                // downloads together; a faulted download makes WaitAll throw AggregateException,
                // handled below.
                if (!Task.WaitAll(pendingTasks.ToArray(), Timeout))
                {
                    mLog.Error("[Updater]下载索引清单超时");
                    State = Statement.Fail;
                    return;
                }

                // Result does not block here, since every task finished within WaitAll.
                indexFiles.AddRange(pendingTasks.Select(t => t.Result));

                mLog.Info("[Updater]所有清单文件已准备就绪");

                // 计算需要下载的文件
                var pendingFiles = new Dictionary<string, IndexEntry>();
                foreach (var indexFile in indexFiles)
                {
                    foreach (var entry in indexFile)
                    {
                        // An object listed by several indexes is checked and downloaded once,
                        // keyed by its hashed path.
                        if (pendingFiles.ContainsKey(entry.HashedPath))
                        {
                            continue;
                        }

                        if (!mFileSystem.CheckObject(entry.Hash, StrictMode))
                        {
                            pendingFiles.Add(entry.HashedPath, entry);
                        }
                    }
                }

                // With nothing missing, Pending and Download are skipped and the run goes straight
                // to Check.
                if (pendingFiles.Count > 0)
                {
                    foreach (var entry in pendingFiles.Values)
                    {
                        mTotalSize += (int)entry.Size;
                    }

                    State = Statement.Pending;
                    // Polls every 10 ms until Confirm, giving the caller a chance to show
                    // TotalSize before anything is downloaded; a Stop ends the wait.
                    while (!mConfirmed)
                    {
                        mCancelSource.Token.ThrowIfCancellationRequested();
                        Thread.Sleep(10); // 等待总数据量统计，准备下载
                    }

                    mLog.Info(
                              string.Format("[Updater]开始下载，共{0}个文件（{1:F2}M） 并发={2}"
                                            , pendingFiles.Count
                                            , mTotalSize / 1024f / 1024f
                                            , MaxParallel
                                           )
                             );

                    State = Statement.Download;
                    // A fresh bag, so statistics start at zero for the object downloads.
                    mWorkers = new ConcurrentBag<Worker>();
                    var tasks = new List<Task>(pendingFiles.Count);
                    using (var semaphore = new SemaphoreSlim(MaxParallel))
                    {
                        foreach (var entry in pendingFiles.Values)
                        {
                            // Blocks once MaxParallel downloads are in flight: with 5, the sixth
                            // waits until a continuation below releases a slot. A Stop here throws
                            // OperationCanceledException.
                            semaphore.Wait(mCancelSource.Token);
                            var task = getWorker("objects/" + entry.HashedPath).Run()
                                       .ContinueWith(
                                                     t =>
                                                     {
                                                         // Released in a continuation that runs however the
                                                         // download ended, so a failed download frees its
                                                         // slot too.
                                                         semaphore.Release();
                                                     }
                                                    );
                            tasks.Add(task);
                        }

                        // A failed download makes WaitAll throw AggregateException, which ends the
                        // run in Fail.
                        Task.WaitAll(tasks.ToArray(), mCancelSource.Token);
                    }
                }

                mLog.Info("[Updater]所有文件已更新");

                State = Statement.Check;
                // Strict mode verifies every entry of every index; otherwise only the files just
                // downloaded are checked.
                if (StrictMode)
                {
                    foreach (var indexFile in indexFiles)
                    {
                        foreach (var entry in indexFile)
                        {
                            if (!mFileSystem.Check(entry, true))
                            {
                                mLog.Error("[Updater]文件校验失败：" + entry.HashedPath);
                                State = Statement.Fail;
                                return;
                            }
                        }
                    }
                }
                else
                {
                    foreach (var entry in pendingFiles.Values)
                    {
                        if (!mFileSystem.Check(entry, true))
                        {
                            mLog.Error("[Updater]文件校验失败：" + entry.HashedPath);
                            State = Statement.Fail;
                            return;
                        }
                    }
                }

                State = Statement.Success;
                mLog.Info("[Updater]所有文件已校验，更新完成");
            }
            catch (AggregateException ex)
            {
                State = Statement.Fail;
                mLog.Error(string.Format("[Updater]下载索引清单异常：{0}", ex.Flatten()));
            }
            catch (OperationCanceledException)
            {
                // Stopped: Stop has set the state to Idle already.
            }
            catch (Exception ex)
            {
                State = Statement.Fail;
                mLog.Error("[Updater]下载索引清单异常" + ex.GetType().Name + "：" + ex.Message + " " + ex.StackTrace);
            }
            finally
            {
                // start next updater in queue
                mLog.Info("[Updater]准备下一组updater 1");
                lock (mQueuedUpdaters)
                {
                    Interlocked.Decrement(ref mWorkingCount);
                    mLog.Info("[Updater]准备下一组updater 2");
                    // Queued updaters stopped in the meantime are reset to Idle and skipped; the
                    // first other one is started, so at most one starts per finished run.
                    while (mQueuedUpdaters.Count > 0)
                    {
                        Updater updater;
                        if (mQueuedUpdaters.TryDequeue(out updater))
                        {
                            // One stopped while queued is dropped here, not started.
                            if (updater.State == Statement.QueuedStop)
                            {
                                updater.State = Statement.Idle;
                                continue;
                            }

                            mLog.Info("[Updater]下一组更新开始");
                            updater.doWork();
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A run moves through Queued (if it must wait), Fetch, Pending (only when files are
        /// missing), Download and Check, then Success or Fail; Stop returns it to Idle, or to
        /// QueuedStop while it is queued.
        /// </summary>
        public enum Statement
        {
            Idle,
            Queued,
            QueuedStop,
            Fetch,
            Pending,
            Download,
            Check,
            Fail,
            Success
        }

        public string ResServer {
            get {
                if (mResServer == null) {
                    // Read from AppConfig on first use, unless a server was set before.
                    mResServer = AppConfigManager.Get<AppConfig>().res_server;
                }

                return mResServer;
            }
            set { mResServer = value; }
        }

        /// <summary>
        /// Passed to CheckObject when finding missing files, and widens the final check to all
        /// index entries.
        /// </summary>
        public bool StrictMode { get; set; }

        public bool Silent { get; set; }

        public struct Statistics
        {
            public int Speed { get; internal set; }
            public int TotalSize { get; internal set; }
            public int DownloadedSize { get; internal set; }
            public int EstimatedRemainTime { get; internal set; }

            public override string ToString()
            {
                return string.Format("{0}K/S {1}/{2} ETA:{3}", Speed, DownloadedSize, TotalSize, EstimatedRemainTime);
            }
        }
    }
}
