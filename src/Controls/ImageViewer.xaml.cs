/*
 * Shows a sequence of images one at a time, stepping through a linked list of image URIs with
 * previous and next buttons and a "n / total" page label. Callers fill ImageUriList and then call
 * Reset, which moves to the first node. Each navigation calls ShowImage, UpdateButtons and
 * UpdatePageNum in that order, and all three read the shared current node. On the last image the
 * close button takes the next button's place. Closing collapses the control and, when ShouldRemind
 * is set, shows a reminder box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Tomers.Phone.Controls;
using TXTReader.Resources;


namespace TXTReader.Controls
{
    public partial class ImageViewer : UserControl
    {
        /// <summary>
        /// Reset must be called after assigning this list so that the current node, the image and
        /// the label match it.
        /// </summary>
        public LinkedList<Uri> ImageUriList { get; set; }
        public bool ShouldRemind { get; set; }
        /// <summary>
        /// Null when there is no list or it is empty; otherwise a node of ImageUriList, so its
        /// Previous and Next give the neighbouring images directly.
        /// </summary>
        private LinkedListNode<Uri> currentImageUriNode = null;

        public ImageViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With an empty or missing list the image is cleared, both arrows are disabled and only
        /// Close is shown.
        /// </summary>
        public void Reset()
        {
            if (ImageUriList != null && ImageUriList.Count > 0)
            {
                currentImageUriNode = ImageUriList.First;
                ShowImage(currentImageUriNode.Value);
            }
            else
            {
                currentImageUriNode = null;
                ShowImage(null);
            }
            UpdateButtons();
            UpdatePageNum();
        }

        private void ShowImage(Uri uri)
        {
            ImageBorder.Background = new ImageBrush()
            {
                ImageSource = new BitmapImage(uri)
            };
        }

        /// <summary>
        /// Close and Next share one spot and exactly one of them is visible: Close appears on the
        /// last image or when there is nothing to show. For a single-image list both Previous and
        /// Next are null, so only Close is enabled.
        /// </summary>
        private void UpdateButtons()
        {
            if (currentImageUriNode == null || ImageUriList == null)
            {
                PreviousButton.IsEnabled = false;
                NextButton.IsEnabled = false;
                NextButton.Visibility = Visibility.Collapsed;
                CloseButton.IsEnabled = true;
                CloseButton.Visibility = Visibility.Visible;
            }
            else
            {
                if (currentImageUriNode.Previous == null)
                {
                    PreviousButton.IsEnabled = false;
                }
                else
                {
                    PreviousButton.IsEnabled = true;
                }

                if (currentImageUriNode.Next == null)
                {
                    NextButton.IsEnabled = false;
                    NextButton.Visibility = Visibility.Collapsed;
                    CloseButton.IsEnabled = true;
                    CloseButton.Visibility = Visibility.Visible;
                }
                else
                {
                    NextButton.IsEnabled = true;
                    NextButton.Visibility = Visibility.Visible;
                    CloseButton.IsEnabled = false;
                    CloseButton.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Finds the position by walking the list from the start and comparing URI values. For a
        /// list of three with the current node on the second, index ends at 1 and the label reads
        /// "2 / 3". With duplicate URIs, the first equal one decides the number.
        /// </summary>
        private void UpdatePageNum()
        {
            if (ImageUriList == null)
            {
                PageNumTextBlock.Text = "";
                return;
            }

            int count = ImageUriList.Count;
            int index = 0;

            foreach (Uri uri in ImageUriList)
            {
                if (currentImageUriNode.Value.Equals(uri))
                {
                    break;
                }
                index++;
            }
            // An empty list leaves both index and count at 0, which falls through to the blank
            // label.
            if (count > 0 && index < count)
            {
                PageNumTextBlock.Text = String.Format("{0} / {1}", (index + 1), count);
            }
            else
            {
                PageNumTextBlock.Text = "";
            }
        }

        #region Control Event Handler

        /// <summary>
        /// The buttons and label are refreshed even when no move happened, so they stay in step
        /// with the list.
        /// </summary>
        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (ImageUriList != null && currentImageUriNode != null && currentImageUriNode.Previous != null)
            {
                currentImageUriNode = currentImageUriNode.Previous;
                ShowImage(currentImageUriNode.Value);
            }
            UpdateButtons();
            UpdatePageNum();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (ImageUriList != null && currentImageUriNode != null && currentImageUriNode.Next != null)
            {
                currentImageUriNode = currentImageUriNode.Next;
                ShowImage(currentImageUriNode.Value);
            }
            UpdateButtons();
            UpdatePageNum();
        }

        /// <summary>
        /// The reminder command's action does nothing, so OK simply dismisses the box.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;

            if (ShouldRemind)
            {
                NotificationBoxCommand goProLaterCommand = new NotificationBoxCommand(AppResources.Main_OK, () => { return; });

                NotificationBox.Show(AppResources.Main_DemoReminderTitle,
                    AppResources.Main_DemoReminderContent, goProLaterCommand);
            }
        }
        #endregion
    }
}
