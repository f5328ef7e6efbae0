/*
 * Binds the control's DataContext to the task list from the shared Downloader instance, and clears
 * those tasks when the delete image is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TXTReader.Reader;
using TXTReader.Model;

namespace TXTReader.Controls
{
    public partial class DownloadingList : UserControl
    {
        public DownloadingList()
        {
            InitializeComponent();

            // The binding is set only once, in the constructor, so the control shows whatever
            // ReadTasks returned at that moment.
            this.DataContext = Downloader.Singleton.ReadTasks();
        }

        private void DeleteImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Downloader.Singleton.ClearTasks();
        }

        
    }
}
