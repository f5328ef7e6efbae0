/*
 * Lets the user pick a looping white-noise sound and a sleep timer, then play or stop it through
 * the shared LoopWavPlayer instance. Picker choices are saved as indices through SettingHelper and
 * restored in the constructor. Each picker box's DataContext holds the displayed string, and
 * PlayButton_Click turns it into a file path and a minute count. The Stop button's enabled state
 * follows whether the player is playing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TXTReader.Resources;
using Phone.Controls;
using Microsoft.Xna.Framework.Audio;
using TXTReader.Reader;

namespace TXTReader.Pages
{
    public partial class SleepSettingPage : PhoneApplicationPage
    {
        /// <summary>
        /// Display names also serve as file names, as in Audio/{name}.wav.
        /// </summary>
        string[] whitenoises = {"storm", "beach", "summer night", "air conditioner", "city street", "plane cabin", "white noise"};
        string[] timers = {"none", "15 minutes", "30 minutes", "1 hour", "2 hours", "3 hours", "4 hours"};
        /// <summary>
        /// Parallel to timers: timers[i] is the label for minutes[i], so "1 hour" at index 3 gives
        /// 60, and "none" gives 0.
        /// </summary>
        int[] minutes = { 0, 15, 30, 60, 120, 180, 240 };

        PickerBoxDialog dialogWhiteNoise, dialogTimer;
        /// <summary>
        /// Both indices default to 0 when no setting is saved, matching the first item shown.
        /// </summary>
        int selectedIndexWhiteNoise, selectedIndexTimer;
        LoopWavPlayer loopWavPlayer;

        // Constructor
        public SleepSettingPage()
        {
            InitializeComponent();

            TiltEffect.SetIsTiltEnabled(this, true);

            if (SettingHelper.GetSetting(SettingHelper.SETTING_SELECTED_WHITE_NOISE_INDEX) == null)
            {                
                this.WhiteNoicePickerBox.DataContext = whitenoises[0];
            }
            else
            {
                // The saved value is unboxed as an int and used directly as an array index, so it
                // must lie within whitenoises.
                int idxWhiteNoise = (int)SettingHelper.GetSetting(SettingHelper.SETTING_SELECTED_WHITE_NOISE_INDEX);
                this.WhiteNoicePickerBox.DataContext = whitenoises[idxWhiteNoise];
                selectedIndexWhiteNoise = idxWhiteNoise;
            }

            if (SettingHelper.GetSetting(SettingHelper.SETTING_SELECTED_TIMER_INDEX) == null)
            {
                this.TimerPickerBox.DataContext = timers[0];
            }
            else
            {
                int idxTimer = (int)SettingHelper.GetSetting(SettingHelper.SETTING_SELECTED_TIMER_INDEX);
                this.TimerPickerBox.DataContext = timers[idxTimer];
                selectedIndexTimer = idxTimer;
            }

            InitPickerBoxDialog();

            // The player is one shared instance, so playback started on an earlier visit is
            // detected here and enables Stop.
            loopWavPlayer = LoopWavPlayer.Instance;
            if (loopWavPlayer.IsPlaying)
            {
                this.StopButton.IsEnabled = true;
            }
            else
            {
                this.StopButton.IsEnabled = false;
            }

            TxtReaderUtilities.ReadBackground(LayoutRoot, "/Images/NormalBackground.png");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Runs on every navigation, whereas the setup above runs once per page construction.
            if (SettingHelper.IsPasscodeOn() && !(Application.Current as App).IsAuthorized)
            {
                PasscodeControl.Visibility = Visibility.Visible;
                PasscodeControl.IsEnabled = true;
            }
        }

        #region PickerBoxDialog
        private void InitPickerBoxDialog()
        {
            dialogWhiteNoise = new PickerBoxDialog();
            dialogWhiteNoise.ItemSource = whitenoises;
            dialogWhiteNoise.Title = AppResources.Sleep_WhiteNoise;
            dialogWhiteNoise.Closed += new EventHandler(WhiteNoiseDialog_Closed);

            dialogTimer = new PickerBoxDialog();
            dialogTimer.ItemSource = timers;
            dialogTimer.Title = AppResources.Sleep_Timer;
            dialogTimer.Closed += new EventHandler(TimerDialog_Closed);
        }

        void WhiteNoiseDialog_Closed(object sender, EventArgs e)
        {
            // The dialog's index is saved at once, so the next page construction restores it.
            selectedIndexWhiteNoise = dialogWhiteNoise.SelectedIndex;

            this.WhiteNoicePickerBox.DataContext = whitenoises[selectedIndexWhiteNoise];

            SettingHelper.SaveSetting(SettingHelper.SETTING_SELECTED_WHITE_NOISE_INDEX, selectedIndexWhiteNoise);
        }

        void TimerDialog_Closed(object sender, EventArgs e)
        {
            selectedIndexTimer = dialogTimer.SelectedIndex;

            this.TimerPickerBox.DataContext = timers[selectedIndexTimer];

            SettingHelper.SaveSetting(SettingHelper.SETTING_SELECTED_TIMER_INDEX, selectedIndexTimer);
        }
        #endregion

        private void WhiteNoisePickerBox_Click(object sender, RoutedEventArgs e)
        {
            // Preselects the current choice before the dialog opens.
            dialogWhiteNoise.SelectedIndex = selectedIndexWhiteNoise;
            dialogWhiteNoise.Show();
        }

        private void TimerPickerBox_Click(object sender, RoutedEventArgs e)
        {
            dialogTimer.SelectedIndex = selectedIndexTimer;
            dialogTimer.Show();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (WhiteNoicePickerBox.DataContext != null && TimerPickerBox.DataContext != null)
            {
                string sWhiteNoise = WhiteNoicePickerBox.DataContext as string;
                // For example, "beach" becomes "Audio/beach.wav".
                sWhiteNoise = string.Format("Audio/{0}.wav", sWhiteNoise);

                string sTimer = TimerPickerBox.DataContext as string;
                int findTimerIndex = -1;
                // The timer index is found by matching the displayed label rather than from
                // selectedIndexTimer; "30 minutes" matches index 2 and gives 30.
                for (int i = 0; i < timers.Length; i++)
                {
                    if (timers[i].Equals(sTimer))
                    {
                        findTimerIndex = i;
                        break;
                    }
                }
                // If no label matches, the count stays 0, the same as "none".
                int timeSpanMinutes = 0;
                if (findTimerIndex >= 0 && findTimerIndex < minutes.Length)
                {
                    timeSpanMinutes = minutes[findTimerIndex];
                }

                // Fetched again because StopButton_Click sets the field to null.
                loopWavPlayer = LoopWavPlayer.Instance;
                loopWavPlayer.Play(sWhiteNoise, timeSpanMinutes);

                this.StopButton.IsEnabled = true;
            }
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            if (loopWavPlayer != null && loopWavPlayer.IsPlaying)
            {
                loopWavPlayer.Stop();
                // Cleared after stopping, so a later Play fetches the instance again.
                loopWavPlayer = null;
                this.StopButton.IsEnabled = false;
            }
        }
    }
}
