/*
 * Runs a one-at-a-time download queue that saves books from Dropbox, Feedbooks, Gutenberg or a web
 * response into local text or EPUB files. Callers add DownloadTask items with AppendTask, which
 * also starts a two-second DispatcherTimer; on each tick, if the static state is Idle, the first
 * Idle task becomes currentTask and is sent to a handler for its type. Every handler works on
 * currentTask, posts state, health and message changes to the dispatcher under tasksLock, and ends
 * by setting state back to Idle so the next tick can start another task. Handlers use 1 for
 * success, 0 for success with a warning and -1 for failure: only 1 removes the task, and 0 or 1
 * sets SettingHelper.ShouldLoadLib.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;

using System.Collections.ObjectModel;
using System.ComponentModel;

using RestSharp;
using System.Windows.Threading;
using System.Windows;
using DropNet.Models;

namespace TXTReader.Reader
{
    /// <summary>
    /// Holds all queue state in static fields behind a lazily created single instance, so there is
    /// one queue and one timer per process.
    /// </summary>
    public class Downloader
    {
        #region Singleton Model

        private static Downloader singleton = null;
        private static readonly object singletonLock = new object();

        private Downloader() { }

        /// <summary>
        /// On first access, loads the saved task list. A saved list starts in Paused, and because
        /// state is private only ClearTasks or a finished download sets it to Idle again; until
        /// then the ticker skips every tick. A missing list gives an empty collection in Idle.
        /// </summary>
        public static Downloader Singleton
        {
            get
            {
                if (singleton == null)
                {
                    lock (singletonLock)
                    {
                        if (singleton == null)
                        {
                            singleton = new Downloader();
                            
                            //reads from file, if file is already deleted, create a new list
                            tasks = SettingHelper.GetDownloadList();
                            if (tasks == null)
                            {
                                lock (tasksLock)
                                {
                                    if (tasks == null)
                                    {
                                        tasks = new ObservableCollection<DownloadTask>();
                                        state = DownloaderStateEnum.Idle;
                                    }
                                }
                            }
                            else
                            {
                                state = DownloaderStateEnum.Paused;
                            }
                        }
                    }
                }
                return singleton;
            }
        }

        #endregion

        /// <summary>
        /// Shared queue of every task, whatever its state; finished tasks stay here with a warning
        /// or error until removed or re-appended.
        /// </summary>
        private static ObservableCollection<DownloadTask> tasks;

        /// <summary>
        /// Raised on the dispatcher after a file is written, with currentTask already marked
        /// Downloaded.
        /// </summary>
        public event FileDownloadedDelegate FileDownloaded;

        protected void OnFileDownloaded()
        {
            if (FileDownloaded != null)
            {
                FileDownloaded(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns the live collection itself, so a UI bound to it sees each Add, Remove and Clear.
        /// </summary>
        public ObservableCollection<DownloadTask> ReadTasks()
        {
            return tasks;
        }

        /// <summary>
        /// Empties the queue. Clearing also returns a Paused queue to Idle, but it leaves a
        /// Downloading state alone because the running handler sets Idle itself when it finishes.
        /// </summary>
        public void ClearTasks()
        {
            if (tasks != null && tasks.Count > 0)
            {
                lock (tasksLock)
                {
                    if (tasks != null && tasks.Count > 0)
                    {
                        tasks.Clear();
                        //a download in progress sets Idle itself when it ends
                        if (state != DownloaderStateEnum.Downloading)
                        {
                            state = DownloaderStateEnum.Idle;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues a task and makes sure the ticker runs. Matching uses Contains and IndexOf, so an
        /// equal task already queued in Downloaded or Failed state is replaced by the new instance,
        /// which resets it. An equal task in any other state is left as it is and nothing is added.
        /// </summary>
        public void AppendTask(DownloadTask task)
        {
            if (tasks.Contains(task))
            {
                //if it is in completed or failed list, reset it
                
                int index = tasks.IndexOf(task);
                DownloadTask taskToBeRemoved = tasks[index];

                //When this happens:
                //0. T1 is successful
                //1. T1 is added again
                //2. App tries to remove T1 though T1 is not in the tasks, 
                //   nothing may be removed (ConcurrentModificationException)
                //3. The completed T1 is lost, and not in the tasks
                //If lock is applied, step 2 will be blocked.
                if (taskToBeRemoved.State == DownloadTaskStateEnum.Downloaded
                    || taskToBeRemoved.State == DownloadTaskStateEnum.Failed)
                {
                    RemoveTask(taskToBeRemoved);
                    
                    lock (tasksLock)
                    {
                        if (!tasks.Contains(task))
                        {
                            tasks.Add(task);
                        }
                    }
                }
            }
            else
            {
                lock (tasksLock)
                {
                    if (!tasks.Contains(task))
                    {
                        tasks.Add(task);
                    }
                }
                
            }

            //run download ticker
            //setup ticker
            if (downloadTicker == null)
            {
                // Double-checked under dtLock so repeated appends create and start exactly one
                // timer.
                lock (dtLock)
                {
                    if (downloadTicker == null)
                    {
                        downloadTicker = new DispatcherTimer();
                        downloadTicker.Interval = new TimeSpan(0, 0, 0, 2);
                        // Runs on the dispatcher thread every two seconds and only starts work
                        // when the queue is Idle; a download that is Downloading or a queue that
                        // is Paused makes the tick do nothing.
                        downloadTicker.Tick += (obj, EventArgs) =>
                        {
                            if (state == DownloaderStateEnum.Idle)
                            {
                                TryDownloadFirstTask();
                            }
                        };
                        downloadTicker.Start();
                    }
                }
            }
            
        }


        /// <summary>
        /// Removes a task if present; the outer Contains avoids taking the lock when there is
        /// nothing to do.
        /// </summary>
        public void RemoveTask(DownloadTask task)
        {
            if (tasks.Contains(task))
            {
                lock (tasksLock)
                {
                    if (tasks.Contains(task)) //may be removed by other threads
                    {
                        tasks.Remove(task);
                    }
                }
                
            }
        }

        /// <summary>
        /// Guards changes to task state, health and message and to the collection, across
        /// dispatcher callbacks and background handlers.
        /// </summary>
        private static object tasksLock = new object();
        private static object dtLock = new object();
        /// <summary>
        /// Created once by AppendTask and never stopped in this class.
        /// </summary>
        private static DispatcherTimer downloadTicker = null;
        /// <summary>
        /// Idle lets the next tick start a task, Downloading blocks new starts while a handler
        /// runs, and Paused blocks starts after a saved list is loaded.
        /// </summary>
        private static DownloaderStateEnum state = DownloaderStateEnum.Idle;
        /// <summary>
        /// The one task being downloaded; every response handler reads and updates this field
        /// instead of the task it was given, which is why only one download may run at a time.
        /// </summary>
        private static DownloadTask currentTask = null;

        /// <summary>
        /// Picks the first Idle task and hands it to the handler for its type. Setting state to
        /// Downloading first keeps later ticks from starting a second download before this one
        /// ends.
        /// </summary>
        private void TryDownloadFirstTask()
        {
            {
                DownloadTask task = GetFirstIdleTask();
                if (task != null)
                {
                    state = DownloaderStateEnum.Downloading;

                    lock (tasksLock)
                    {
                        // The task leaves Idle here, so GetFirstIdleTask will not return it again
                        // while it downloads.
                        task.State = DownloadTaskStateEnum.Downloading;
                    }

                    //this should only happen after the task state is changed
                    if (task.DownloadTaskType == DownloadTaskTypeEnum.Feedbooks)
                    {
                        currentTask = task;
                        DownloadEpubTask(task);
                        return;
                    }
                    else if (task.DownloadTaskType == DownloadTaskTypeEnum.Dropbox)
                    {
                        currentTask = task;
                        DownloadFromDropbox(task);
                        return;
                    }
                    else if (task.DownloadTaskType == DownloadTaskTypeEnum.Gutenberg)
                    {
                        currentTask = task;
                        DownloadFromGutenberg(task);
                        return;
                    }
                    else if (task.DownloadTaskType == DownloadTaskTypeEnum.Website)
                    {
                        currentTask = task;
                        DownloadFromWebsite(task);
                        return;
                    }
                    else
                    {
                        //remove the task that is not supported
                        System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            RemoveTask(task); 
                        });
                        state = DownloaderStateEnum.Idle;
                        return;
                    }
                }
            }
            // Reached only when no task is Idle, leaving the queue ready for later appends.
            state = DownloaderStateEnum.Idle;
        }

        
        /// <summary>
        /// Scans in collection order, so the oldest Idle task is served first; returns null when
        /// the list is null or holds no Idle task.
        /// </summary>
        private DownloadTask GetFirstIdleTask()
        {
            if (tasks != null)
            {
                foreach(DownloadTask task in tasks)
                {
                    if (task.State == DownloadTaskStateEnum.Idle)
                    {
                        return task;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reports pending work: true if any task is Converting, Downloading, Idle or Paused; false
        /// for a null or empty list or when no task is in one of those four states.
        /// </summary>
        public bool IsDownloading()
        {
            if (tasks != null)
            {
                foreach (DownloadTask task in tasks)
                {
                    if (task.State == DownloadTaskStateEnum.Converting
                        || task.State == DownloadTaskStateEnum.Downloading
                        || task.State == DownloadTaskStateEnum.Idle
                        || task.State == DownloadTaskStateEnum.Paused)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //from dropbox
        private void DownloadFromDropbox(DownloadTask task)
        {
            /* Get a file */
            var client = new DropNet.DropNetClient(
                DropboxHelper.API_KEY,
                DropboxHelper.API_SECRET,
                (string)SettingHelper.GetSetting(SettingHelper.SETTING_USER_TOKEN),
                (string)SettingHelper.GetSetting(SettingHelper.SETTING_USER_SECRET));

            // GetFile is asynchronous; the response arrives later in
            // HandleDownloadResponseFromDropboxInBackground with currentTask still pointing at
            // this task.
            client.GetFile(task.DownloadPath, HandleDownloadResponseFromDropboxInBackground);
        }

        /// <summary>
        /// Moves decoding and file writing onto a BackgroundWorker so the callback returns quickly;
        /// the result code then decides removal, library reload and the return to Idle.
        /// </summary>
        private void HandleDownloadResponseFromDropboxInBackground(RestResponse response)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(delegate(object sender, DoWorkEventArgs args)
            {
                int res = HandleDownloadResponseFromDropbox(response);
                // Only a clean success removes the task; a warning (0) keeps it listed so the user
                // can read its message.
                if (res > 0)
                {
                    //remove the task
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        RemoveTask(currentTask);
                    });
                }
                if (res >= 0)
                {
                    //re-load lib
                    SettingHelper.ShouldLoadLib = true;
                }
                state = DownloaderStateEnum.Idle;
            });
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Checks the HTTP result, rejects file names with any of , = + ( ), then chooses TXT with
        /// the charset from the Content-Type header or EPUB with no encoding by the downloaded
        /// file's extension, and passes the bytes to HandleDownloadResponse.
        /// </summary>
        private int HandleDownloadResponseFromDropbox(RestResponse response)
        {
            int res = 1;

            if (response != null
                && response.ResponseStatus != ResponseStatus.Error
                && response.StatusCode == HttpStatusCode.OK)
            {
                string fileName = System.IO.Path.GetFileName(currentTask.DownloadPath);
                // Uses the non-short-circuit | operator, so every Contains call runs; the result
                // is the same as with ||.
                if (fileName.Contains(",") | fileName.Contains("=") | fileName.Contains("+")
                    | fileName.Contains("(") | fileName.Contains(")"))
                {
                    //unsupported character ( , = + ( )
                    //this has to be synced on task object
                    Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Failed;
                                currentTask.Health = DownloadTaskHealthEnum.Error;
                                currentTask.Message = String.Format(TXTReader.Resources.AppResources.Other_OtherDropboxError, " , = + ( )");
                            }
                        });
                    res = -1;
                }
                else if (FileHelper.isTxtFile(fileName))
                {
                    string encoding = FileHelper.GetEncodingFromContentType(response.ContentType);
                    res = HandleDownloadResponse(response.RawBytes, DownloadTaskFileTypeEnum.TXT, encoding);
                }
                else if (FileHelper.isEpubFile(fileName))
                {
                    res = HandleDownloadResponse(response.RawBytes, DownloadTaskFileTypeEnum.EPUB, null);
                }
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Failed;
                                currentTask.Health = DownloadTaskHealthEnum.Error;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileDownloadFailure
                                    + " " + TXTReader.Resources.AppResources.Other_CheckInternet;
                            }
                        });
                // Covers a null response, a transport error or any status other than 200 OK.
                res = -1;
            }

            if (res >= 0)
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        lock (tasksLock)
                        {
                            currentTask.State = DownloadTaskStateEnum.Downloaded;
                        }
                        OnFileDownloaded();
                    }
                    );
            }

            return res;
        }

        //shared by dropbox & website
        private int HandleDownloadResponse(byte[] contents, DownloadTaskFileTypeEnum fileType, string encodingName)
        {
            int res = 1;

            if (contents != null && contents.Length > 0)
            {
                string ext = "";
                switch (fileType)
                {
                    case DownloadTaskFileTypeEnum.TXT:
                        {
                            ext = ".txt";
                        }
                        break;
                    case DownloadTaskFileTypeEnum.EPUB:
                        {
                            ext = ".epub";
                        }
                        break;
                }

                //filtering
                string strippedFileName = FileHelper.FilterInvalidCharFromFileName(currentTask.Title) + ext;

                // Shortens an over-long name but keeps the extension. If the limit were 10, the
                // title LongTitleName gives LongTitleName.txt (17 chars), then LongTi plus .txt,
                // which is 10 chars.
                if (strippedFileName.Length > FileHelper.MaxFileNameLength)
                {
                    string pureFileName = System.IO.Path.GetFileNameWithoutExtension(strippedFileName);
                    strippedFileName = pureFileName.Substring(0, FileHelper.MaxFileNameLength - ext.Length) + ext;
                    
                    Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.Health = DownloadTaskHealthEnum.Warning;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileNameTooLong;
                            }
                        });
                    // A shortened name counts as a warning, so the task stays in the list showing
                    // the FileNameTooLong message.
                    res = 0;
                    
                }

                if (fileType == DownloadTaskFileTypeEnum.TXT)
                {
                    //important: need to encode in utf-8
                    if (!string.IsNullOrEmpty(encodingName))
                    {
                        // Header values may carry spaces or capitals, so the name is trimmed and
                        // lowered before StrToEncoding and isGBK compare it.
                        encodingName = encodingName.Trim();
                        encodingName = encodingName.ToLower();
                    }

                    Encoding encoding = FileHelper.StrToEncoding(encodingName);

                    // Fails only when neither the platform encodings nor GBKEncoder recognise the
                    // name; the early return skips the Downloaded marking at the end.
                    if (encoding == null && !GBKEncoder.isGBK(encodingName))
                    {
                        //encoding not supported 
                        Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                            {
                                lock (tasksLock)
                                {
                                    currentTask.State = DownloadTaskStateEnum.Failed;
                                    currentTask.Health = DownloadTaskHealthEnum.Error;
                                    if (!string.IsNullOrEmpty(encodingName))
                                    {
                                        currentTask.Message = String.Format(TXTReader.Resources.AppResources.Other_EncodingNotSupported, "(" + encodingName + ") ");
                                    }
                                    else
                                    {
                                        currentTask.Message = String.Format(TXTReader.Resources.AppResources.Other_EncodingNotSupported, "");
                                    }
                                }

                            });
                        return -1;
                    }

                    //conversion
                    //first calibrate
                    contents = FileHelper.FilterByteOrderMark(contents);
                    //then convert
                    if (GBKEncoder.isGBK(encodingName))
                    {
                        contents = FileHelper.StrToByteArray(GBKEncoder.Read(contents), Encoding.UTF8);
                    }
                    else if (!encoding.Equals(Encoding.UTF8))
                    {
                        contents = Encoding.Convert(encoding, Encoding.UTF8, contents);
                    }
                }

                
                //filename exist?
                if (FileHelper.FileExists(strippedFileName))
                {
                    //find new file name
                    bool found = false;
                    // Tries numbered names from 2 to 99. For Book.txt already present this gives
                    // Book(2).txt, then Book(3).txt, and so on, and stops at the first free name.
                    for (int i = 2; i < 100; i++)
                    {
                        string fileExt = System.IO.Path.GetExtension(strippedFileName);
                        string newFileName = System.IO.Path.GetFileNameWithoutExtension(strippedFileName) + "(" + i.ToString() + ")" + fileExt;

                        if (!FileHelper.FileExists(newFileName))
                        {
                            strippedFileName = newFileName;
                            found = true;
                            break;
                        }
                    }

                    // When all 98 numbered names are taken the original name is kept, and the file
                    // written below replaces the existing one; the warning tells the user so.
                    if (!found)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                            {
                                lock (tasksLock)
                                {
                                    currentTask.Health = DownloadTaskHealthEnum.Warning;
                                    currentTask.Message = TXTReader.Resources.AppResources.Other_FileOverwritten;
                                }
                            });
                        res = 0;
                    }
                    
                }
                


                //write to file
                if (FileHelper.isTxtFile(strippedFileName))
                {
                    FileHelper.CreateTxtFile(strippedFileName, contents);
                }
                else if (FileHelper.isEpubFile(strippedFileName))
                {
                    // EPUB files are marked Converting before CreateEpubFile runs, because the
                    // EPUB is processed while it is written and can take time.
                    Deployment.Current.Dispatcher.BeginInvoke(
                        ()=>{
                            //set status to "converting"
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Converting;
                            }
                        }
                    );
                    
                    //convert
                    try
                    {
                        FileHelper.CreateEpubFile(strippedFileName, contents);
                    }
                    catch
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Failed;
                                currentTask.Health = DownloadTaskHealthEnum.Error;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileConversionFailure;
                            }
                        }
                        );
                        res = -1;
                    }

                }
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Failed;
                                currentTask.Health = DownloadTaskHealthEnum.Error;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileDownloadFailure
                                    + " " + TXTReader.Resources.AppResources.Other_CheckInternet;
                            }
                        }
                    );
                res = -1;
            }

            // Marks the task Downloaded and raises FileDownloaded on the dispatcher for both clean
            // and warning results.
            if (res >= 0)
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        lock (tasksLock)
                        {
                            currentTask.State = DownloadTaskStateEnum.Downloaded;
                        }
                        OnFileDownloaded();
                    }
                    );
            }

            return res;
        }

        //from other websites
        private void DownloadFromWebsite(DownloadTask task)
        {
            //read from web response
            HttpWebResponse response = task.WebResponse;
            using (Stream ers = response.GetResponseStream())
            {
                // The StreamReader only gives access to BaseStream; the bytes are read raw and
                // decoded later, so the reader's own decoding is never used.
                StreamReader responseReader = new StreamReader(ers);
                long fileLength = responseReader.BaseStream.Length;
                if (fileLength > 0)
                {
                    byte[] contents = new byte[fileLength];
                    // Reads the whole body with one Read call into a buffer sized from the stream
                    // length.
                    responseReader.BaseStream.Read(contents, 0, (int)fileLength);

                    int res = 1;
                    if (task.FileType == DownloadTaskFileTypeEnum.TXT)
                    {
                        //encoding detection
                        string encodingName = null;
                        // Takes the encoding from the charset parameter. For text/plain;
                        // charset=GBK the parts trim and lower to charset=gbk, the index becomes 0
                        // + 8, and encodingName is gbk.
                        string[] types = response.ContentType.Split(';');
                        foreach (string type in types)
                        {
                            string readType = type.Trim().ToLower();
                            if (readType.Contains("charset="))
                            {
                                int index = readType.IndexOf("charset=") + "charset=".Length;
                                // A bare charset= with nothing after it is ignored, so the
                                // byte-based detection below is used instead.
                                if (index < readType.Length)
                                {
                                    encodingName = readType.Substring(index, readType.Length - index);
                                    break;
                                }
                            }
                        }

                        if (string.IsNullOrWhiteSpace(encodingName))
                        {
                            // With no usable charset in the header, FileHelper guesses the
                            // encoding from the bytes themselves.
                            encodingName = FileHelper.DetectEncodingName(contents);
                        }
                        
                        res = HandleDownloadResponse(contents, DownloadTaskFileTypeEnum.TXT, encodingName);
                    }
                    else if (task.FileType == DownloadTaskFileTypeEnum.EPUB)
                    {
                        res = HandleDownloadResponse(contents, DownloadTaskFileTypeEnum.EPUB, null);
                    }

                    if (res > 0)
                    {
                        //remove the task & clear indicator
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            RemoveTask(currentTask);
                        });
                        
                    }

                    if (res >= 0)
                    {
                        //re-load lib
                        SettingHelper.ShouldLoadLib = true;
                    }

                    state = DownloaderStateEnum.Idle;
                }
                else
                {
                    // An empty body removes the task without marking it Failed and returns the
                    // queue to Idle.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        RemoveTask(currentTask);
                    });

                    state = DownloaderStateEnum.Idle;
                }
            }
        }

        //from gutenberg
        private void DownloadFromGutenberg(DownloadTask task)
        {
            // Wraps the download path as the ID of an Atom entry, which is the input
            // GutenbergReader.DownloadTxtFile takes; the bytes come back through
            // HandleDownloadResponseFromGutenberg.
            Atom.Entry entry = new Atom.Entry();
            entry.ID = task.DownloadPath;

            Atom.GutenbergReader.ProcessFileBinary handler = new Atom.GutenbergReader.ProcessFileBinary(HandleDownloadResponseFromGutenberg);
            Atom.GutenbergReader.DownloadTxtFile(entry, handler);

        }

        /// <summary>
        /// Saves Gutenberg bytes as a .txt file with the same name shortening and collision
        /// renaming as the other paths, but without encoding conversion: only the byte order mark
        /// is stripped. Success depends on CreateTxtFile returning 0 or more.
        /// </summary>
        private void HandleDownloadResponseFromGutenberg(byte[] bytes)
        {
            int res = 1;
            if (bytes != null)
            {
                //filtering
                string strippedFileName = FileHelper.FilterInvalidCharFromFileName(currentTask.Title) + ".txt";

                if (strippedFileName.Length > FileHelper.MaxFileNameLength)
                {
                    string pureFileName = System.IO.Path.GetFileNameWithoutExtension(strippedFileName);
                    // postFix is everything after the base name, here .txt, so the shortened name
                    // still fits the limit with its extension.
                    string postFix = strippedFileName.Substring(pureFileName.Length);
                    strippedFileName = pureFileName.Substring(0, FileHelper.MaxFileNameLength - postFix.Length) + postFix;

                    Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        lock (tasksLock)
                        {
                            currentTask.Health = DownloadTaskHealthEnum.Warning;
                            currentTask.Message = TXTReader.Resources.AppResources.Other_FileNameTooLong;
                        }
                    });
                    res = 0;

                }

                //filename exist?
                if (FileHelper.FileExists(strippedFileName))
                {
                    //find new file name
                    bool found = false;
                    for (int i = 2; i < 100; i++)
                    {
                        string fileExt = System.IO.Path.GetExtension(strippedFileName);
                        string newFileName = System.IO.Path.GetFileNameWithoutExtension(strippedFileName) + "(" + i.ToString() + ")" + fileExt;

                        if (!FileHelper.FileExists(newFileName))
                        {
                            strippedFileName = newFileName;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.Health = DownloadTaskHealthEnum.Warning;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileOverwritten;
                            }
                        });
                        res = 0;
                    }
                }

                //first calibrate
                bytes = FileHelper.FilterByteOrderMark(bytes);
                
                //then save
                int writeRes = FileHelper.CreateTxtFile(strippedFileName, bytes);

                if (writeRes >= 0)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Downloaded;
                            }
                            OnFileDownloaded();
                        }
                    );
                }
                else
                {
                    Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Failed;
                                currentTask.Health = DownloadTaskHealthEnum.Error;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileDownloadFailure;
                            }
                        }
                    );
                    res = -1;
                }
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Failed;
                                currentTask.Health = DownloadTaskHealthEnum.Error;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileDownloadFailure
                                    + " " + TXTReader.Resources.AppResources.Other_CheckInternet;
                            }
                        }
                    );
                res = -1;
            }

            if (res > 0)
            {
                //remove the task
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    RemoveTask(currentTask);
                });

            }

            if (res >= 0)
            {
                //re-load lib
                SettingHelper.ShouldLoadLib = true;
            }

            // Runs on every path, including a null byte array, so the ticker can start the next
            // task.
            state = DownloaderStateEnum.Idle;
        }


        #region for epub (for feedbooks)

        /// <summary>
        /// Downloads a Feedbooks EPUB with an asynchronous HttpWebRequest. Any exception, whether
        /// from building the Uri or while reading the response, becomes
        /// HandleDownloadEpubResponse(null), which marks the task Failed and still returns the
        /// queue to Idle.
        /// </summary>
        private void DownloadEpubTask(DownloadTask task)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(new Uri(task.DownloadPath, UriKind.Absolute));
                // Buffering the whole response lets BaseStream.Length report the full size used to
                // size the byte array below.
                req.AllowReadStreamBuffering = true;
                req.AllowAutoRedirect = true;
                req.BeginGetResponse(r =>
                    {
                        try
                        {
                            HttpWebRequest request = (HttpWebRequest)r.AsyncState;
                            HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(r);
                            using (Stream ers = response.GetResponseStream())
                            {
                                StreamReader responseReader = new StreamReader(ers);
                                long fileLength = responseReader.BaseStream.Length;
                                if (fileLength > 0)
                                {
                                    byte[] contents = new byte[fileLength];
                                    responseReader.BaseStream.Read(contents, 0, (int)fileLength);
                                    HandleDownloadEpubResponse(contents);
                                }
                                else
                                {
                                    HandleDownloadEpubResponse(null);
                                }
                            }
                        }
                        catch
                        {
                            HandleDownloadEpubResponse(null);
                        }
                    }, 
                    req);
            }
            catch
            {
                HandleDownloadEpubResponse(null);
            }
        }

        /// <summary>
        /// Saves Feedbooks bytes under the task title with an .epub extension, using the same
        /// shortening, numbered-name search, Converting-then-Downloaded steps and 1/0/-1 result
        /// codes as the other handlers.
        /// </summary>
        private void HandleDownloadEpubResponse(byte[] bytes)
        {
            int res = 1;

            if (bytes != null)
            {                
                //HARD CODE epub postfix
                string strippedFileName = FileHelper.FilterInvalidCharFromFileName(currentTask.Title) + ".epub";

                if (strippedFileName.Length > FileHelper.MaxFileNameLength)
                {
                    string pureFileName = System.IO.Path.GetFileNameWithoutExtension(strippedFileName);
                    string postFix = strippedFileName.Substring(pureFileName.Length);
                    // Same cut as the Gutenberg path: the .epub postfix is kept and only the title
                    // part is shortened to fit the limit.
                    strippedFileName = pureFileName.Substring(0, FileHelper.MaxFileNameLength - postFix.Length) + postFix;
                    
                    Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.Health = DownloadTaskHealthEnum.Warning;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileNameTooLong;
                            }
                        });
                    res = 0;
                    
                }
                
                //filename exist?
                if (FileHelper.FileExists(strippedFileName))
                {
                    //find new file name
                    bool found = false;
                    for (int i = 2; i < 100; i++)
                    {
                        string fileExt = System.IO.Path.GetExtension(strippedFileName);
                        string newFileName = System.IO.Path.GetFileNameWithoutExtension(strippedFileName) + "(" + i.ToString() + ")" + fileExt;

                        if (!FileHelper.FileExists(newFileName))
                        {
                            strippedFileName = newFileName;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                            {
                                lock (tasksLock)
                                {
                                    currentTask.Health = DownloadTaskHealthEnum.Warning;
                                    currentTask.Message = TXTReader.Resources.AppResources.Other_FileOverwritten;
                                }
                            });
                        res = 0;
                    }
                    
                }

                //write to file
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        //set status to "converting"
                        lock (tasksLock)
                        {
                            currentTask.State = DownloadTaskStateEnum.Converting;
                        }
                    }
                );

                // CreateEpubFile both converts and writes; Downloaded and FileDownloaded are
                // posted only if it does not throw.
                try
                {
                    FileHelper.CreateEpubFile(strippedFileName, bytes);
                    Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Downloaded;
                            }
                            OnFileDownloaded();
                        }
                        );
                }
                catch
                {
                    Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        lock (tasksLock)
                        {
                            currentTask.State = DownloadTaskStateEnum.Failed;
                            currentTask.Health = DownloadTaskHealthEnum.Error;
                            currentTask.Message = TXTReader.Resources.AppResources.Other_FileDownloadFailure;
                        }
                    }
                    );
                    res = -1;
                }
                
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            lock (tasksLock)
                            {
                                currentTask.State = DownloadTaskStateEnum.Failed;
                                currentTask.Health = DownloadTaskHealthEnum.Error;
                                currentTask.Message = TXTReader.Resources.AppResources.Other_FileDownloadFailure
                                    + " " + TXTReader.Resources.AppResources.Other_CheckInternet;
                            }
                        }
                    );
                res = -1;
            }

            // Only a clean save removes the task; warnings and failures stay listed with their
            // messages.
            if (res > 0)
            {
                //remove the task
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    RemoveTask(currentTask);
                });

            }

            //save to file finished
            if (res >= 0)
            {
                SettingHelper.ShouldLoadLib = true;
            }
            // Always returns to Idle, whether the save worked or not, so the queue never stays
            // blocked on a finished task.
            state = DownloaderStateEnum.Idle;            
        }

        #endregion
    }
}
