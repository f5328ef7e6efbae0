/*
 * Describes one download for the UI. The enums give its source, lifecycle state, file type and
 * health, and DownloadTask holds the task's data. State, Health and Message raise PropertyChanged
 * from their setters, also for the read-only properties derived from them, so bound views refresh;
 * the other properties raise nothing. Display strings come from the app's resource table.
 */
using System;
using System.Xml.Serialization;
using System.Net;
using System.ComponentModel;

namespace TXTReader.Reader
{
    public enum DownloadTaskTypeEnum
    {
        Dropbox, 
        Gutenberg, 
        Feedbooks, 
        Website
    }

    public enum DownloadTaskStateEnum
    {
        Idle, 
        Downloading, 
        Paused, 
        Downloaded, 
        Failed,
        Converting
    }

    public enum DownloadTaskFileTypeEnum
    {
        UNKNOWN,
        TXT, 
        EPUB
    }

    public enum DownloadTaskHealthEnum
    {
        Normal, 
        Warning, 
        Error
    }

    public class DownloadTask : System.ComponentModel.INotifyPropertyChanged
    {
        // Events
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        // Members
        private DownloadTaskStateEnum state;
        private DownloadTaskHealthEnum health;
        private string message;

        // Properties
        public DownloadTaskTypeEnum DownloadTaskType { get; set; }
        public string DownloadPath { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Kept on the task; nothing in this type reads it.
        /// </summary>
        public System.Net.HttpWebResponse WebResponse { get; set; }
        public DownloadTaskFileTypeEnum FileType { get; set; }
        public DownloadTaskStateEnum State
        {
            get
            {
                return state;
            }
            set
            {
                // Notifies even when the value is unchanged, and also announces StateDisplay
                // because it is computed from State.
                state = value;
                NotifyPropertyChanged("State");
                NotifyPropertyChanged("StateDisplay");
            }
        }
        /// <summary>
        /// Idle, and any state not listed, maps to the waiting text.
        /// </summary>
        public string StateDisplay
        {
            get
            {
                if (State == DownloadTaskStateEnum.Downloading) return TXTReader.Resources.AppResources.Other_StateDownloading;
                else if (State == DownloadTaskStateEnum.Paused) return TXTReader.Resources.AppResources.Other_StatePaused;
                else if (State == DownloadTaskStateEnum.Downloaded) return TXTReader.Resources.AppResources.Other_StateDownloaded;
                else if (State == DownloadTaskStateEnum.Failed) return TXTReader.Resources.AppResources.Other_StateFailed;
                else if (State == DownloadTaskStateEnum.Converting) return TXTReader.Resources.AppResources.Other_StateConverting;
                else return TXTReader.Resources.AppResources.Other_StateWaiting;
            }
        }
        public DownloadTaskHealthEnum Health
        {
            get
            {
                return health;
            }
            set
            {
                // IsHealthy and IsFatal are computed from Health, so they are announced with it;
                // Warning makes both false.
                health = value;
                NotifyPropertyChanged("Health");
                NotifyPropertyChanged("IsHealthy");
                NotifyPropertyChanged("IsFatal");
            }
        }
        public Boolean IsHealthy
        {
            get
            {
                if (Health == DownloadTaskHealthEnum.Normal) return true;
                return false;
            }
        }
        public Boolean IsFatal
        {
            get
            {
                if (Health == DownloadTaskHealthEnum.Error) return true;
                return false;
            }
        }
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                NotifyPropertyChanged("Message");
            }
        }
        public string Source
        {
            get 
            {
                if (DownloadTaskType == DownloadTaskTypeEnum.Dropbox) return TXTReader.Resources.AppResources.Other_FromDropbox;
                else if (DownloadTaskType == DownloadTaskTypeEnum.Gutenberg) return TXTReader.Resources.AppResources.Other_FromGutenberg;
                else if (DownloadTaskType == DownloadTaskTypeEnum.Feedbooks) return TXTReader.Resources.AppResources.Other_FromFeedbooks;
                else if (DownloadTaskType == DownloadTaskTypeEnum.Website)
                {
                    // Falls back to the unknown-website text when DownloadPath cannot be parsed as
                    // a URI (the exception is swallowed) or has an empty host.
                    String host = TXTReader.Resources.AppResources.Other_UnknowWebsite;
                    try
                    {
                        Uri myUri = new Uri(this.DownloadPath);
                        if (!String.IsNullOrEmpty(myUri.Host)) host = myUri.Host;
                    }
                    catch { }
                    // The host is substituted into the resource format string.
                    return string.Format(TXTReader.Resources.AppResources.Other_FromSomeWebsite, host);
                }
                else return ""; 
            }
        }

        /// <summary>
        /// Two tasks are equal when both type and DownloadPath match, regardless of title or state;
        /// any other object, including null, falls back to object's reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DownloadTask)
                return DownloadTaskType.Equals((obj as DownloadTask).DownloadTaskType)
                    && DownloadPath.Equals((obj as DownloadTask).DownloadPath);
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// Public so other code can announce changes; does nothing when no handler is attached.
        /// </summary>
        public void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
