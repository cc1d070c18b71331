/*
 * Checks that AudioPlayer scales output by Volume, plays both WAV and MP3 files, and rejects a
 * missing file. PlayedPeak captures each playback by setting NICO_AUDIO_OUT to a temporary file
 * and reading that file back as 4-byte floats.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Nico2RSSReader;
using Xunit;

namespace Nico2RSSReader.Tests
{
    public class AudioPlayerTests
    {
        /// <summary>
        /// Plays the file through the sound device's stand-in and returns the peak of the float
        /// samples that reached it.
        /// </summary>
        private static float PlayedPeak(AudioPlayer player, float volume)
        {
            string output = Path.GetTempFileName();
            // The variable is set before every Play, so each playback writes to its own new file.
            Environment.SetEnvironmentVariable("NICO_AUDIO_OUT", output);
            player.Volume = volume;
            // Stop first so every Play starts from the beginning of the file.
            player.Stop();
            player.Play();
            byte[] bytes = File.ReadAllBytes(output);
            File.Delete(output);
            // The file is read as consecutive floats and any trailing bytes are ignored; 8 bytes
            // give two samples, at offsets 0 and 4. Max throws if nothing was written.
            return Enumerable.Range(0, bytes.Length / 4).Max(i => Math.Abs(BitConverter.ToSingle(bytes, i * 4)));
        }

        [Fact]
        public void PlaysWaveAtTheGivenVolume()
        {
            using (AudioPlayer player = new AudioPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sound.wav")))
            {
                float full = PlayedPeak(player, 1f);
                Assert.True(full > 0.1f);
                // Half volume must halve the peak to three decimal places; a full peak of 0.8
                // expects 0.400.
                Assert.Equal(full / 2, PlayedPeak(player, 0.5f), 3);
            }
        }

        [Fact]
        public void PlaysMp3()
        {
            using (AudioPlayer player = new AudioPlayer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tone.mp3")))
            {
                Assert.True(PlayedPeak(player, 1f) > 0.1f);
            }
        }

        [Fact]
        public void MissingFileThrows()
        {
            Assert.Throws<FileNotFoundException>(() => new AudioPlayer("missing.wav"));
        }
    }
}
