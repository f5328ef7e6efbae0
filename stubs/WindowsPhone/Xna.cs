// Stand-in for XNA on the phone (Microsoft.Xna.Framework.Audio and TitleContainer): sound plays nowhere, but its state is real.
using System;
using System.IO;
using System.Text;
using Microsoft.Phone;
using System.Windows.Threading;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Nothing here plays audio, as XNA would: FromStream keeps only the length of the samples, and
    /// each instance only tracks its state and reports every change as text through PhoneEvents.
    /// </summary>
    public static class TitleContainer
    {
        /// <summary>Opens a file the app ships (beside the app's assembly).</summary>
        public static Stream OpenStream(string name)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, name.Replace('\\', '/')));
        }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public enum SoundState
    {
        Playing,
        Paused,
        Stopped
    }

    public sealed class SoundEffect : IDisposable
    {
        private SoundEffect(string name, TimeSpan duration)
        {
            Name = name;
            Duration = duration;
        }

        public string Name { get; private set; }

        public TimeSpan Duration { get; private set; }

        /// <summary>Reads a RIFF/WAVE file of PCM samples; anything else throws.</summary>
        public static SoundEffect FromStream(Stream stream)
        {
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] data = memory.ToArray();
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            {
                throw new ArgumentException("The stream is not a RIFF/WAVE file.");
            }
            int format = 0, byteRate = 0, dataLength = -1;
            for (int pos = 12; pos + 8 <= data.Length; )
            {
                string chunk = Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                if (chunk == "fmt " && size >= 16 && pos + 24 <= data.Length)
                {
                    format = BitConverter.ToInt16(data, pos + 8);
                    byteRate = BitConverter.ToInt32(data, pos + 16);
                }
                else if (chunk == "data")
                {
                    dataLength = Math.Min(size, data.Length - pos - 8);
                }
                pos += 8 + size + (size & 1);
            }
            if (format != 1 || byteRate <= 0 || dataLength < 0)
            {
                throw new ArgumentException("The stream holds no PCM sound.");
            }
            FileStream file = stream as FileStream;
            // The samples themselves are dropped and only their length is kept: a data chunk of
            // 88200 bytes at 44100 bytes a second gives a Duration of 2 seconds.
            return new SoundEffect(file != null ? Path.GetFileName(file.Name) : "sound", TimeSpan.FromSeconds((double)dataLength / byteRate));
        }

        public SoundEffectInstance CreateInstance()
        {
            return new SoundEffectInstance(this);
        }

        // the samples are not kept, so there is nothing to release
        public void Dispose()
        {
        }
    }

    public sealed class SoundEffectInstance : IDisposable
    {
        private readonly SoundEffect effect;
        private SoundState state = SoundState.Stopped;
        private TimeSpan started;
        private TimeSpan pausedAt;

        internal SoundEffectInstance(SoundEffect effect)
        {
            this.effect = effect;
        }

        public bool IsLooped { get; set; }

        /// <summary>A sound that does not loop stops once its duration has passed on the UI clock.</summary>
        public SoundState State
        {
            get
            {
                if (state == SoundState.Playing && !IsLooped && Dispatcher.Current.Now - started >= effect.Duration)
                {
                    state = SoundState.Stopped;
                }
                return state;
            }
        }

        public void Play()
        {
            if (State == SoundState.Paused)
            {
                Resume();
            }
            else if (state == SoundState.Stopped)
            {
                started = Dispatcher.Current.Now;
                state = SoundState.Playing;
                PhoneEvents.Report("sound: play " + effect.Name + (IsLooped ? " (looped)" : ""));
            }
        }

        public void Pause()
        {
            if (State == SoundState.Playing)
            {
                pausedAt = Dispatcher.Current.Now - started;
                state = SoundState.Paused;
                PhoneEvents.Report("sound: pause " + effect.Name);
            }
        }

        public void Resume()
        {
            if (state == SoundState.Paused)
            {
                started = Dispatcher.Current.Now - pausedAt;
                state = SoundState.Playing;
                PhoneEvents.Report("sound: resume " + effect.Name);
            }
        }

        public void Stop()
        {
            if (State != SoundState.Stopped)
            {
                state = SoundState.Stopped;
                PhoneEvents.Report("sound: stop " + effect.Name);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
