/*
 * Plays a WAV or MP3 held entirely in memory through a WaveOut device, with play, pause,
 * stop-and-rewind and volume control. Construction copies the whole source into a MemoryStream. It
 * then builds a reader chain that ends in 32-bit float samples: a decoder, PCM conversion where
 * needed, WaveChannel32 for volume, and MeteringStream for per-channel peak levels. WaveOut pulls
 * audio through that chain, and Stop rewinds it through MeteringStream's Position. Dispose checks
 * each field for null, and both constructors call it before rethrowing a construction failure.
 */
using System;
using System.Linq;
using System.Text;
using NAudio.Wave;
using System.IO;

namespace Nico2RSSReader
{
    public class AudioPlayer : IDisposable
    {
        public enum AudioType
        { 
            Wave,
            MP3
        }
        /// <summary>
        /// A class for creating a MeteringStream, which allows applications to 
        /// get level information as audio passes through the pipeline
        /// </summary>
        public class MeteringStream : WaveStream
        {
            public WaveStream SourceStream { get; private set; }
            public int SamplesPerNotification { get; set; }


            public class StreamVolumeEventArgs : EventArgs
            {
                public float[] MaxSampleValues { get; set; }
            }




            public event EventHandler<StreamVolumeEventArgs> StreamVolume;
            /// <summary>
            /// Running peak absolute value per channel for the current window; it is cleared after
            /// each notification.
            /// </summary>
            float[] maxSamples;
            /// <summary>
            /// Number of sample frames in the current window; it is kept across Read calls, so one
            /// window can span several buffers.
            /// </summary>
            int sampleCount;

            /// <summary>
            /// The default is one notification per tenth of a second of audio: at 44100 Hz a window
            /// is 4410 frames.
            /// </summary>
            public MeteringStream(WaveStream sourceStream)
                : this(sourceStream, sourceStream.WaveFormat.SampleRate / 10)
            {
            }

            public MeteringStream(WaveStream sourceStream, int samplesPerNotification)
            {
                this.SourceStream = sourceStream;

                // Only the bit depth is checked, and each sample is then read as a 4-byte float;
                // the WaveChannel32 output that AudioPlayer feeds in meets this.
                if (sourceStream.WaveFormat.BitsPerSample != 32)
                {
                    throw new ArgumentException("Metering Stream expects 32 bit floating point audio", "sourceStream");
                }

                this.maxSamples = new float[sourceStream.WaveFormat.Channels];
                this.SamplesPerNotification = samplesPerNotification;
            }

            public override WaveFormat WaveFormat
            {
                get { return SourceStream.WaveFormat; }
            }

            public override long Length
            {
                get { return SourceStream.Length; }
            }

            public override long Position
            {
                get
                {
                    return SourceStream.Position;
                }
                set
                {
                    SourceStream.Position = value;
                }
            }

            /// <summary>
            /// Data passes through unchanged; only the bytes actually read are measured, so a short
            /// read at the end of the stream is metered as far as it goes.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                int bytesRead = SourceStream.Read(buffer, offset, count);
                ProcessData(buffer, offset, bytesRead);
                return bytesRead;
            }

            private void ProcessData(byte[] buffer, int offset, int count)
            {
                int index = 0;
                while (index < count)
                {
                    for (int n = 0; n < maxSamples.Length; n++)
                    {
                        // Samples are interleaved, one float per channel per frame: for stereo,
                        // index moves 8 bytes per frame, channel 0 then channel 1.
                        float sampleValue = Math.Abs(BitConverter.ToSingle(buffer, offset + index));
                        maxSamples[n] = Math.Max(maxSamples[n], sampleValue);
                        index += 4;
                    }
                    sampleCount++;

                    if (sampleCount >= SamplesPerNotification)
                    {
                        RaiseStreamVolumeNotification();
                        sampleCount = 0;
                        Array.Clear(maxSamples, 0, maxSamples.Length);
                    }
                }
            }

            private void RaiseStreamVolumeNotification()
            {
                // Handlers get a copy because maxSamples is cleared and reused right after this
                // call.
                if (StreamVolume != null)
                    StreamVolume(this, new StreamVolumeEventArgs() { MaxSampleValues = (float[])maxSamples.Clone() });


            }
        }

        private WaveStream _audioStream;
        private WaveChannel32 _volumeStream;
        private IWavePlayer _waveOut;
        private MemoryStream _ms;


        #region Constructor
        public AudioPlayer(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException(fileName);
            }

            try
            {
                // The format is chosen by extension alone, case-insensitively. The FileStream can
                // be closed as soon as InitializeStream returns, because the data has already been
                // copied to memory.
                if (fileName.EndsWith(".wav", StringComparison.InvariantCultureIgnoreCase))
                {
                    using (Stream stm = new FileStream(fileName, FileMode.Open))
                    {
                        InitializeStream(stm, AudioType.Wave);
                    }

                }
                else if (fileName.EndsWith(".mp3", StringComparison.InvariantCultureIgnoreCase))
                {
                    using (Stream stm = new FileStream(fileName, FileMode.Open))
                    {
                        InitializeStream(stm, AudioType.MP3);
                    }
                }
                else
                {
                    throw new NotSupportedException(fileName);
                }
            }
            catch (Exception ex)
            {
                Dispose();
                throw ex;
            }
        }

        public AudioPlayer(Stream stream, AudioType type)
        {
            try
            {
                InitializeStream(stream, type);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The stream must be seekable and readable; it is read from its start to its end whatever
        /// its current position.
        /// </summary>
        private void InitializeStream(Stream stream, AudioType type)
        {
            stream.Seek(0, SeekOrigin.Begin);

            byte[] data = new byte[4096];
            int len = 0;

            // The player keeps this copy, so disposing the caller's stream afterwards does not
            // affect playback.
            _ms = new MemoryStream();
            while((len = stream.Read(data, 0, data.Length)) > 0)
            {
                _ms.Write(data, 0, len);
            }
            _ms.Seek(0, SeekOrigin.Begin);

            WaveChannel32 volumeStream = null;
            switch (type)
            {
                case AudioType.Wave:
                    WaveStream waveStream = new WaveFileReader(_ms);
                    // WAV data with any non-PCM encoding is decoded to PCM first. PCM at any depth
                    // other than 16 bits is then converted to 16 bits at the same rate and channel
                    // count before reaching WaveChannel32.
                    if (waveStream.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
                    {
                        waveStream = WaveFormatConversionStream.CreatePcmStream(waveStream);
                        waveStream = new BlockAlignReductionStream(waveStream);
                    }
                    if (waveStream.WaveFormat.BitsPerSample != 16)
                    {
                        var format = new WaveFormat(waveStream.WaveFormat.SampleRate,
                                                    16, waveStream.WaveFormat.Channels);
                        waveStream = new WaveFormatConversionStream(format, waveStream);
                    }
                    volumeStream = new WaveChannel32(waveStream);
                    break;
                case AudioType.MP3:
                    // MP3 frames are decoded to PCM and block-aligned; unlike the Wave branch, no
                    // 16-bit step follows.
                    Mp3FileReader mp3Reader = new Mp3FileReader(_ms);
                    WaveStream pcmStream = WaveFormatConversionStream.CreatePcmStream(mp3Reader);
                    WaveStream blockAlignedStream = new BlockAlignReductionStream(pcmStream);
                    volumeStream = new WaveChannel32(blockAlignedStream);
                    break;
            }

            _volumeStream = volumeStream;
            // This is the same tenth-of-a-second window as the one-argument MeteringStream
            // constructor.
            _audioStream = new MeteringStream(_volumeStream, _volumeStream.WaveFormat.SampleRate / 10);
            
            // WaveOut pulls from the metered stream, so metering runs as the device requests data,
            // with 200 ms of buffering.
            _waveOut = new WaveOut() { DesiredLatency = 200 };
            _waveOut.Init(_audioStream);
        }

        #endregion

        #region Function

        public void Pause()
        {
            _waveOut.Pause();
        }

        public void Play()
        {

            // Playing returns early, so a repeated Play does nothing. Paused resumes at its
            // current position, and Stopped plays from wherever Stop rewound to.
            switch (_waveOut.PlaybackState)
            {
                case PlaybackState.Playing:
                    return;
                case PlaybackState.Paused:
                case PlaybackState.Stopped:
                    _waveOut.Play();
                    break;
            }
        }

        public void Stop()
        {
            _waveOut.Stop();
            // Setting the position through the metering stream moves WaveChannel32 as well, so the
            // next Play starts at the beginning; Pause keeps its place instead.
            _audioStream.Seek(0, SeekOrigin.Begin);
        }
        #endregion

        public float Volume
        {
            get { return _volumeStream.Volume; }
            set
            {
                _volumeStream.Volume = value;
            }
        }

        public void Dispose()
        {
            // Stopping first halts the device's reads before the streams it pulls from are closed.
            if (_waveOut != null)
            {
                _waveOut.Stop();
            }
            // The check is on _audioStream, which is assigned after _volumeStream, so both exist
            // whenever this branch runs.
            if (_audioStream != null)
            {
                _volumeStream.Close();
                _volumeStream = null;

                _audioStream.Close();
                _audioStream = null;
            }
            if (_waveOut != null)
            {
                _waveOut.Dispose();
                _waveOut = null;
            }
        }

    }
}
