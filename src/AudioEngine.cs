/*
 * Plays short sound files through one output device that is started in the constructor and keeps
 * running. Each Play call decodes a file, converts it to 44.1 kHz stereo float, may shift its
 * pitch at random, and adds it as a voice to a shared mixer whose output is clipped to [-1, 1].
 * Only the most recent voice is tracked, so a new sound can fade out the previous one.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BooomKeys.Windows;

internal sealed class AudioEngine : IDisposable
{
    private readonly IWavePlayer output = new WaveOutEvent { DesiredLatency = 40, NumberOfBuffers = 2 };
    private readonly MixingSampleProvider mixer;
    private CutFadeProvider? lastKeyVoice;
    public float Volume { get; set; } = 0.8f;
    public bool CutPreviousKeySound { get; set; } = true;
    public float PitchVariation { get; set; }
    private readonly object cutLock = new();

    public AudioEngine()
    {
        // With ReadFully set, the mixer returns silence rather than ending when no voices are
        // active, so playback does not stop after the last sound.
        mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)) { ReadFully = true };
        output.Init(new HardLimiter(mixer));
        output.Play();
    }

    public void Play(string file)
    {
        // Any failure, such as an unreadable file, is swallowed and that sound is skipped.
        try
        {
            AudioFileReader reader = new(file);
            ISampleProvider sample = reader;
            // Mixer inputs must match the mixer's format, so mono input is widened to stereo and
            // other sample rates are resampled first.
            if (sample.WaveFormat.Channels == 1) sample = new MonoToStereoSampleProvider(sample);
            if (sample.WaveFormat.SampleRate != 44100) sample = new WdlResamplingSampleProvider(sample, 44100);
            if (PitchVariation > 0)
            {
                // The shift is uniform in [-PitchVariation, PitchVariation] octaves. For example,
                // PitchVariation 0.1 and NextDouble 0.75 give 0.05, which is a pitch factor of
                // 2^0.05 ≈ 1.035.
                double shift = (Random.Shared.NextDouble() * PitchVariation * 2) - PitchVariation;
                sample = new SmbPitchShiftingSampleProvider(sample)
                {
                    PitchFactor = (float)Math.Pow(2, shift)
                };
            }
            var fadedSample = new CutFadeProvider(sample);
            // Cutting and replacing happen together under the lock, so two concurrent calls cannot
            // both cut the same voice and leave the other one uncut.
            lock (cutLock)
            {
                if (CutPreviousKeySound) lastKeyVoice?.Cut(529);
                lastKeyVoice = fadedSample;
            }
            // Volume is read once here, so a later change to it affects only sounds that start
            // afterwards.
            mixer.AddMixerInput(new VolumeProvider(new AutoDisposeProvider(fadedSample, reader), Volume * 0.62f));
        }
        catch { }
    }

    public void Dispose() => output.Dispose();

    /// <summary>
    /// Closes the file reader as soon as the source returns fewer samples than requested, which
    /// marks the end of the voice.
    /// </summary>
    private sealed class AutoDisposeProvider(ISampleProvider source, IDisposable owner) : ISampleProvider
    {
        private ISampleProvider source = source;
        private IDisposable owner = owner;
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            if (read < count) owner.Dispose();
            return read;
        }
    }

    /// <summary>
    /// Passes audio through unchanged until Cut is called, then ramps the gain linearly to zero
    /// over the given number of frames and ends the stream. A Cut that arrives during a fade is
    /// ignored.
    /// </summary>
    private sealed class CutFadeProvider(ISampleProvider source) : ISampleProvider
    {
        private ISampleProvider source = source;
        private int fadeLeft = -1;
        private int fadeTotal;
        private readonly object gate = new();
        public WaveFormat WaveFormat => source.WaveFormat;

        public void Cut(int frames)
        {
            lock (gate)
            {
                if (fadeLeft >= 0) return;
                fadeTotal = Math.Max(1, frames);
                fadeLeft = fadeTotal;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            lock (gate)
            {
                // fadeLeft is -1 before any cut, positive while fading, and 0 once the fade has
                // finished.
                if (fadeLeft == 0) return 0;
                int read = source.Read(buffer, offset, count);
                if (fadeLeft < 0) return read;
                int channels = WaveFormat.Channels;
                // Example: with fadeTotal 4, fadeLeft 4 and a read of 10 stereo samples (5
                // frames), four frames get gains 1, 0.75, 0.5 and 0.25, and the method returns 8
                // samples, leaving fadeLeft at 0.
                int frames = Math.Min(read / channels, fadeLeft);
                for (int frame = 0; frame < frames; frame++)
                {
                    float gain = (float)(fadeLeft - frame) / fadeTotal;
                    for (int ch = 0; ch < channels; ch++) buffer[offset + frame * channels + ch] *= gain;
                }
                fadeLeft -= frames;
                return frames * channels;
            }
        }
    }

    private sealed class VolumeProvider(ISampleProvider source, float volume) : ISampleProvider
    {
        private ISampleProvider source = source;
        private float volume = volume;
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            for (int i = offset; i < offset + read; i++) buffer[i] *= volume;
            return read;
        }
    }

    private sealed class HardLimiter(ISampleProvider source) : ISampleProvider
    {
        private ISampleProvider source = source;
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            for (int i = offset; i < offset + read; i++)
            {
                if (buffer[i] > 1f) buffer[i] = 1f;
                else if (buffer[i] < -1f) buffer[i] = -1f;
            }
            return read;
        }
    }
}
