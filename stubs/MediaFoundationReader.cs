/*
 * Stand-in for Windows Media Foundation's MP3 decoding, compiled off Windows only: NAudio's
 * MediaFoundationReader needs mfplat.dll, which Mono lacks. Declared in the global namespace, it
 * wins over NAudio.Wave's in AudioImport, and decodes with the managed NLayer decoder to IEEE float.
 */
using NAudio.Wave;
using NLayer;

internal sealed class MediaFoundationReader : WaveStream {
    readonly MpegFile file;
    readonly WaveFormat format;

    public MediaFoundationReader(string path) {
        file = new MpegFile(path);
        format = WaveFormat.CreateIeeeFloatWaveFormat(file.SampleRate, file.Channels);
    }

    public override WaveFormat WaveFormat { get { return format; } }
    public override long Length { get { return file.Length; } }
    public override long Position { get { return file.Position; } set { file.Position = value; } }
    public override int Read(byte[] buffer, int offset, int count) { return file.ReadSamples(buffer, offset, count); }

    protected override void Dispose(bool disposing) {
        if (disposing) file.Dispose();
        base.Dispose(disposing);
    }
}
