/*
 * Loops one sound at a time through XNA SoundEffect, using a single shared instance. Play stops
 * whatever was playing, loads the file and starts looping. For a positive minute count, Play also
 * arms a DispatcherTimer whose tick calls Stop. Stop cancels the timer and disposes the instance
 * and the effect, which turns IsPlaying false.
 */
using System;
using System.IO;
using System.Windows.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace TXTReader.Reader
{
    /// <summary>
    /// Plays a white noise in a loop, until stopped or until its timer runs out.
    /// </summary>
    public class LoopWavPlayer
    {
        private static readonly LoopWavPlayer instance = new LoopWavPlayer();

        private SoundEffect soundEffect;
        private SoundEffectInstance soundInstance;
        private DispatcherTimer stopTimer;

        private LoopWavPlayer()
        {
        }

        public static LoopWavPlayer Instance
        {
            get { return instance; }
        }

        public bool IsPlaying
        {
            get { return soundInstance != null; }
        }

        // minutes: 0 plays until stopped
        public void Play(string wavPath, int minutes)
        {
            // Stopping first releases the earlier instance and timer, so only one sound plays at a
            // time.
            Stop();
            using (Stream stream = TitleContainer.OpenStream(wavPath))
            {
                soundEffect = SoundEffect.FromStream(stream);
                soundInstance = soundEffect.CreateInstance();
            }
            soundInstance.IsLooped = true;
            soundInstance.Play();

            if (minutes > 0)
            {
                stopTimer = new DispatcherTimer();
                stopTimer.Interval = TimeSpan.FromMinutes(minutes);
                // For example, 30 minutes gives one tick after 30 minutes. Stop then clears the
                // timer, so it never fires twice.
                stopTimer.Tick += (sender, e) => Stop();
                stopTimer.Start();
            }
        }

        public void Stop()
        {
            if (stopTimer != null)
            {
                stopTimer.Stop();
                stopTimer = null;
            }
            if (soundInstance != null)
            {
                soundInstance.Stop();
                // The instance is disposed before the effect it was created from.
                soundInstance.Dispose();
                soundInstance = null;
                soundEffect.Dispose();
                soundEffect = null;
            }
        }
    }
}
