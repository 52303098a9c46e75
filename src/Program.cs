/*
 * Lets the user import, trim and name notification sounds, and writes the chosen sound into the
 * assistant's JSON state file. Main either runs one of the command-line checks or starts the
 * picker form. Imported MP3 or WAV audio becomes a 16-bit PCM WAV in a library folder under
 * Store.Home. Wave.Clip cuts a range from it, and Store.Selection stages the result under a
 * hash-based name and returns the value that Store.Apply writes. Apply backs up the old value,
 * swaps in a rewritten file and re-reads it to verify. Store's static paths and TestProcessCheck
 * are shared mutable state, which the checks redirect before calling the same code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

internal static class Program {
    /// <summary>
    /// Gives the process an explicit taskbar identity, so Windows groups its windows under this ID
    /// instead of the executable's default.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string id);

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SetCurrentProcessExplicitAppUserModelID("ELTEVIO.CodexNotiSound");
        // The check modes run before any form exists and return without starting a message loop.
        // The argument count must match exactly, or startup falls through to the normal picker.
        if (args.Length == 2 && args[0] == "--config-check") { ConfigChecks.Run(args[1]); return; }
        if (args.Length == 3 && args[0] == "--import-check") { ImportChecks.Run(args[1], args[2]); return; }
        if (args.Length == 2 && args[0] == "--self-test") { Tests.Run(args[1]); return; }
        var form = new Picker();
        // Render runs once the form has first been shown; Close then ends Application.Run, so the
        // process exits.
        if (args.Length == 2 && args[0] == "--render") form.Shown += (_, __) => { form.Render(args[1]); form.Close(); };
        Application.Run(form);
    }
}

/// <summary>
/// When Kind is "custom", File points at a WAV to clip and stage; any other Kind is itself written
/// as the setting value (see Selection). ToString returns Name so list controls display it.
/// </summary>
public sealed class Choice {
    public string Name, File, Kind;
    public override string ToString() { return Name; }
}

/// <summary>
/// Exists records whether the key was present at all, so a restore can tell an absent key from a
/// null value. Saved uses the round-trip "o" timestamp format.
/// </summary>
public sealed class SoundBackup {
    public bool Exists;
    public object Value;
    public string Saved;
}

internal static class Store {
    /// <summary>
    /// These paths are writable statics so the checks can redirect them. Paths built from them are
    /// computed at each use, so a redirect takes effect everywhere.
    /// </summary>
    public static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELTEVIO", "CodexNotiSound");
    public static string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", ".codex-global-state.json");
    public static string Sounds = ResolveSounds();
    /// <summary>
    /// The limit is raised so a large state file still deserializes instead of failing on the
    /// default length cap.
    /// </summary>
    public static JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64000000 };

    public static string ResolveSounds() {
        var codex = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Codex");
        var web = Path.Combine(codex, "web", "Codex");
        // Uses the nested web folder when it exists, otherwise the base folder; either way the
        // result ends in notification-sounds.
        return Path.Combine(Directory.Exists(web) ? web : codex, "notification-sounds");
    }

    /// <summary>
    /// When set, this replaces the process scan in Running, letting the checks simulate the
    /// assistant being open or closed.
    /// </summary>
    internal static Func<bool> TestProcessCheck;

    public static bool Running() {
        if (TestProcessCheck != null) return TestProcessCheck();
        return Process.GetProcessesByName("Codex").Length > 0 ||
               Process.GetProcessesByName("ChatGPT").Length > 0;
    }

    public static Dictionary<string, object> Read() {
        return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(State));
    }

    /// <summary>
    /// Returns the live nested dictionary, so edits to it change root, which is what Apply
    /// serializes.
    /// </summary>
    private static Dictionary<string, object> Atoms(Dictionary<string, object> root) {
        object atoms;
        if (!root.TryGetValue("electron-persisted-atom-state", out atoms) || !(atoms is Dictionary<string, object>))
            throw new IOException("Format setting Codex belum dikenali. Tiada perubahan dibuat.");
        return (Dictionary<string, object>)atoms;
    }

    /// <summary>
    /// A missing key gives "Default"; an object with a "name" gives that name; anything else gives
    /// the value's string form, such as "classic". Any read or format failure returns a fixed
    /// message instead of throwing.
    /// </summary>
    public static string Current() {
        try {
            var atoms = Atoms(Read());
            object setting;
            if (!atoms.TryGetValue("notifications-sound", out setting)) return "Default";
            var map = setting as Dictionary<string, object>;
            return map != null && map.ContainsKey("name") ? Convert.ToString(map["name"]) : Convert.ToString(setting);
        } catch { return "Belum dapat dibaca"; }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters. It is used both for content-based file names and for
    /// detecting that the state file changed.
    /// </summary>
    public static string Hash(byte[] bytes) {
        using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    public static string LatestBackup() {
        var folder = Path.Combine(Home, "backups");
        if (!Directory.Exists(folder)) return null;
        // Names start with a yyyyMMdd-HHmmss-ffff stamp, so descending string order puts the
        // newest first. Returns null when the folder is missing or holds no backups.
        return Directory.GetFiles(folder, "selection-*.json").OrderByDescending(x => x).FirstOrDefault();
    }

    /// <summary>
    /// A null restore applies value; a non-null restore puts back the backed-up state and ignores
    /// value.
    /// </summary>
    public static void Apply(object value, SoundBackup restore) {
        if (Running()) throw new IOException("Codex masih berjalan. Tunggu semua window Codex ditutup.");
        // The original bytes are kept so their hash can be compared just before the swap.
        var before = File.ReadAllBytes(State);
        var root = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(before));
        var atoms = Atoms(root);
        object old;
        var had = atoms.TryGetValue("notifications-sound", out old);
        var dir = Path.Combine(Home, "backups");
        Directory.CreateDirectory(dir);
        // The GUID suffix keeps two backups made in the same ten-thousandth of a second distinct.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-ffff") + "-" + Guid.NewGuid().ToString("N");
        // The backup is written before anything changes, so the prior value stays recoverable if a
        // later step throws. Restores write a backup too.
        File.WriteAllText(Path.Combine(dir, "selection-" + stamp + ".json"), Json.Serialize(new SoundBackup { Exists = had, Value = old, Saved = DateTime.Now.ToString("o") }));
        // A backup with Exists false removes the key instead of writing null, which reproduces the
        // original absence.
        if (restore != null && !restore.Exists) atoms.Remove("notifications-sound");
        else atoms["notifications-sound"] = restore == null ? value : restore.Value;
        // The temp file sits beside State, keeping it on the same volume for File.Replace.
        var temp = State + ".noti-" + Guid.NewGuid().ToString("N");
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(temp, Json.Serialize(root), new UTF8Encoding(false));
        try {
            // This is the second guard: if the assistant started or the file changed since it was
            // read, the swap is abandoned.
            if (Running() || Hash(File.ReadAllBytes(State)) != Hash(before)) throw new IOException("Codex atau setting berubah semasa semakan. Apply dibatalkan; cuba semula.");
            // The previous state file is kept as state-<stamp>.json, sharing its stamp with the
            // selection backup above.
            File.Replace(temp, State, Path.Combine(dir, "state-" + stamp + ".json"));
        } catch {
            // An abandoned or failed swap deletes the temp file, so none is left beside State.
            File.Delete(temp);
            throw;
        }
        var verifyAtoms = Atoms(Read());
        object applied;
        bool has = verifyAtoms.TryGetValue("notifications-sound", out applied);
        if (restore != null && !restore.Exists) {
            if (has) throw new IOException("Restore belum dapat disahkan.");
        } else if (!has || Json.Serialize(applied) != Json.Serialize(restore == null ? value : restore.Value)) {
            throw new IOException("Setting belum dapat disahkan.");
        }
    }

    public static object Selection(Choice choice, double start, double end) {
        // Built-in sounds are stored as the bare Kind string.
        if (choice.Kind != "custom") return choice.Kind;
        var bytes = Wave.Clip(choice.File, start, end);
        // The name comes from the clip's bytes, so the same trim of the same file always maps to
        // one name and is not rewritten; a different trim gives a new file.
        var name = "codex-custom-" + Hash(bytes) + ".wav";
        Directory.CreateDirectory(Sounds);
        var output = Path.Combine(Sounds, name);
        if (!File.Exists(output)) File.WriteAllBytes(output, bytes);
        // Current later reads the "name" entry back as the display label.
        return new Dictionary<string, object> { { "fileName", name }, { "name", choice.Name } };
    }
}

/// <summary>
/// Holds interleaved 16-bit PCM samples, 2 bytes per sample per channel.
/// </summary>
internal sealed class Wave {
    public int Rate, Channels;
    public byte[] Data;
    /// <summary>
    /// For example, 176400 bytes at 44100 Hz mono gives 176400 / 88200 = 2.0 seconds.
    /// </summary>
    public double Seconds { get { return Data.Length / (double)(Rate * Channels * 2); } }

    public static Wave Read(string path) {
        if (new FileInfo(path).Length > 10 * 1024 * 1024L) throw new IOException("WAV mesti bawah 10 MB.");
        using (var b = new BinaryReader(File.OpenRead(path))) {
            if (new string(b.ReadChars(4)) != "RIFF") throw new IOException("Pilih file WAV PCM 16-bit.");
            b.ReadUInt32();
            if (new string(b.ReadChars(4)) != "WAVE") throw new IOException("Header WAV tidak sah.");
            var wave = new Wave(); bool fmt = false;
            // Walks RIFF chunks, each with a 4-character id and a 32-bit size, padded to an even
            // length. A header needs 8 bytes, hence the loop bound.
            while (b.BaseStream.Position + 8 <= b.BaseStream.Length) {
                var id = new string(b.ReadChars(4)); uint size = b.ReadUInt32();
                // Odd sizes skip one pad byte; size 7 moves 8 bytes past the header.
                var next = b.BaseStream.Position + size + (size % 2);
                if (next > b.BaseStream.Length + 1) throw new IOException("WAV tidak lengkap.");
                if (id == "fmt ") {
                    // Format tag 1 means integer PCM. The fields that follow are read in header
                    // order: channels, rate, skipped byte rate, block align, bits.
                    if (size < 16 || b.ReadUInt16() != 1) throw new IOException("Gunakan WAV PCM 16-bit (bukan float/compressed).");
                    wave.Channels = b.ReadUInt16(); wave.Rate = b.ReadInt32(); b.ReadInt32();
                    int block = b.ReadUInt16(); int bits = b.ReadUInt16();
                    // Block align must equal channels × 2, so 2 for mono and 4 for stereo.
                    if (bits != 16 || wave.Channels < 1 || wave.Channels > 2 || wave.Rate < 8000 || wave.Rate > 96000 || block != wave.Channels * 2)
                        throw new IOException("WAV disokong: PCM 16-bit, mono/stereo, 8-96 kHz.");
                    fmt = true;
                } else if (id == "data") wave.Data = b.ReadBytes((int)size);
                // Seeking to next skips extra fmt bytes and unknown chunks; Math.Min handles a
                // final pad byte missing at end of file.
                b.BaseStream.Position = Math.Min(next, b.BaseStream.Length);
            }
            // Data must hold whole frames, for example a multiple of 4 bytes for stereo.
            if (!fmt || wave.Data == null || wave.Data.Length == 0 || wave.Data.Length % (wave.Channels * 2) != 0)
                throw new IOException("Data WAV tidak sah.");
            return wave;
        }
    }

    /// <summary>
    /// Writes a 44-byte PCM header. The RIFF size is 36 plus the data length, which is the file
    /// length minus 8 bytes.
    /// </summary>
    public static byte[] Encode(int rate, int channels, byte[] data) {
        using (var m = new MemoryStream()) using (var w = new BinaryWriter(m)) {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1);
            w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
            w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
            return m.ToArray();
        }
    }

    public static byte[] Clip(string file, double start, double end) {
        var wave = Read(file);
        // The .002-second slack lets end equal a duration rounded for display. Clips are limited
        // to 30 seconds.
        if (start < 0 || end <= start || end > wave.Seconds + .002 || end - start > 30)
            throw new IOException("Pilih petikan 0-30 saat yang sah.");
        int frame = wave.Channels * 2;
        // Seconds are truncated to a frame index before multiplying by frame size, keeping offsets
        // frame-aligned. At 44100 Hz stereo, start .1 gives 4410 × 4 = 17640 and end .3 gives
        // 52920, so 35280 bytes, or 0.2 s.
        int first = ((int)(start * wave.Rate)) * frame;
        // End is clamped to the available data.
        int last = Math.Min(wave.Data.Length, ((int)(end * wave.Rate)) * frame);
        var part = new byte[last - first]; Buffer.BlockCopy(wave.Data, first, part, 0, part.Length);
        return Encode(wave.Rate, wave.Channels, part);
    }

    public static void Tone(string path, double[] notes) {
        const int rate = 44100; const double note = .17, gap = .055;
        // Each note takes .17 s of sound plus .055 s of silence. Three notes give (int)(3 × .225 ×
        // 44100) = 29767 mono samples, about .675 s.
        int count = (int)(notes.Length * (note + gap) * rate);
        var data = new byte[count * 2];
        for (int i = 0; i < count; i++) {
            double t = i / (double)rate;
            int n = Math.Min(notes.Length - 1, (int)(t / (note + gap)));
            double local = t - n * (note + gap);
            // A half-sine window times an exponential decay shapes each note, and the gap stays
            // silent.
            double envelope = local < note ? Math.Sin(Math.PI * local / note) * Math.Exp(-local * 9) : 0;
            short value = (short)(Math.Sin(2 * Math.PI * notes[n] * local) * envelope * 7500);
            // Samples are stored little-endian, low byte first.
            data[i * 2] = (byte)value; data[i * 2 + 1] = (byte)(value >> 8);
        }
        File.WriteAllBytes(path, Encode(rate, 1, data));
    }
}

internal static class Tests {
    private static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }

    public static void Run(string output) {
        Directory.CreateDirectory(output);
        var temp = Path.Combine(Path.GetTempPath(), "ELTEVIO-NotiCheck-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // All three paths are redirected to a temp folder, so the live state is never touched.
        // They stay redirected after the run.
        Store.Home = Path.Combine(temp, "data");
        Store.State = Path.Combine(temp, "state.json");
        Store.Sounds = Path.Combine(temp, "sounds");
        var rows = new List<string>();
        var root = new Dictionary<string, object> {
            { "unrelated", new Dictionary<string, object> { { "retain", "yes" } } },
            { "electron-persisted-atom-state", new Dictionary<string, object> { { "other", 42 } } }
        };
        File.WriteAllText(Store.State, Store.Json.Serialize(root));
        var before = File.ReadAllText(Store.State);
        // With the process check forced to true, Apply must throw before writing; the file text is
        // compared to confirm this.
        Store.TestProcessCheck = () => true;
        try { Store.Apply("classic", null); throw new Exception("Running-process guard bypassed"); }
        catch (IOException) {}
        Check(File.ReadAllText(Store.State) == before, "Guard modified state");
        rows.Add("PASS: active Codex blocks writes.");
        Store.TestProcessCheck = () => false;
        Store.Apply("classic", null);
        Check(Store.Current() == "classic", "Classic did not persist");
        Check(((Dictionary<string, object>)Store.Read()["unrelated"])["retain"].ToString() == "yes", "Unrelated setting lost");
        // The backup from the "classic" apply recorded the key as absent. Applying it removes the
        // key, so Current reports "Default".
        var backup = Store.LatestBackup(); var saved = Store.Json.Deserialize<SoundBackup>(File.ReadAllText(backup));
        Check(!saved.Exists, "Original absence lost");
        Store.Apply(null, saved);
        Check(Store.Current() == "Default", "Restore absence failed");
        rows.Add("PASS: atomic fixture apply, unrelated values preserved, backup and absent-key rollback.");

        var wav = Path.Combine(temp, "test.wav");
        Wave.Tone(wav, new[] { 440.0, 660, 880 });
        var read = Wave.Read(wav);
        Check(read.Rate == 44100 && read.Seconds > .5, "PCM generation invalid");
        var clip = Wave.Clip(wav, .1, .3);
        var clipFile = Path.Combine(temp, "clip.wav"); File.WriteAllBytes(clipFile, clip);
        Check(Math.Abs(Wave.Read(clipFile).Seconds - .2) < .002, "Trim failed");
        try { Wave.Clip(wav, 1, 0); throw new Exception("Invalid trim accepted"); } catch (IOException) {}
        rows.Add("PASS: PCM encode/read, frame-aligned trim, invalid range rejected.");
        var selected = Store.Selection(new Choice { Name = "Test", File = wav, Kind = "custom" }, 0, .3);
        Store.Apply(selected, null);
        Check(Store.Current() == "Test", "Custom selection missing");
        var map = (Dictionary<string, object>)selected;
        Check(File.Exists(Path.Combine(Store.Sounds, (string)map["fileName"])), "Custom WAV not staged");
        rows.Add("PASS: custom WAV hash filename, staging and JSON reference on isolated fixture.");
        rows.Add("NOT TESTED: Codex completion notification/custom playback integration. No live Codex state changed by these tests.");
        File.WriteAllLines(Path.Combine(output, "self-test.txt"), rows);
        // Clears the hook so Running scans real processes again.
        Store.TestProcessCheck = null;
    }

}

internal static class ImportChecks {
    public static void Run(string source, string output) {
        Directory.CreateDirectory(output);
        // Only Home is redirected; Apply is never called, so the state file is untouched.
        Store.Home = Path.Combine(output, "isolated-library");
        var sourceHash = Store.Hash(File.ReadAllBytes(source));
        var choice = AudioImport.Import(source);
        var wav = Wave.Read(choice.File);
        // The 30.01 bound leaves slack over the 30-second cap applied during import.
        if (wav.Seconds <= 0 || wav.Seconds > 30.01 || wav.Rate != 44100) throw new Exception("MP3 conversion duration/rate invalid");
        if (Store.Hash(File.ReadAllBytes(source)) != sourceHash) throw new Exception("Original MP3 changed");
        var clip = Wave.Clip(choice.File, 0, Math.Min(.2, wav.Seconds));
        // 44 bytes is the bare header, so a longer clip contains samples.
        if (clip.Length <= 44) throw new Exception("Imported MP3 trim failed");
        var invalid = Path.Combine(output, "invalid.mp3"); File.WriteAllText(invalid, "This is not audio");
        bool rejected = false;
        try { AudioImport.Import(invalid); }
        catch (IOException) { rejected = true; }
        if (!rejected) throw new Exception("Invalid MP3 accepted");
        File.WriteAllText(Path.Combine(output, "import-check.txt"), string.Format("PASS: real MP3 decoded locally to PCM16 WAV, {0:0.00}s, {1}Hz/{2}ch; trim valid; source hash unchanged; corrupt MP3 rejected. No Codex setting changed.", wav.Seconds, wav.Rate, wav.Channels));
    }
}

internal static class AudioImport {
    public static Choice Import(string source) {
        if (!File.Exists(source)) throw new IOException("File audio tidak ditemui.");
        if (new FileInfo(source).Length > 10 * 1024 * 1024L) throw new IOException("Audio mesti bawah 10 MB.");
        var extension = Path.GetExtension(source);
        byte[] pcm;
        if (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase)) {
            // A WAV is first validated by Wave.Read, which throws on unsupported formats, and then
            // copied byte for byte.
            Wave.Read(source); pcm = File.ReadAllBytes(source);
        } else if (extension.Equals(".mp3", StringComparison.OrdinalIgnoreCase)) {
            try {
                using (var reader = new MediaFoundationReader(source)) {
                    if (reader.WaveFormat.Channels < 1 || reader.WaveFormat.Channels > 2) throw new IOException("MP3 mesti mono atau stereo.");
                    ISampleProvider provider = reader.ToSampleProvider();
                    // Resamples only when the decoded rate is not already 44100 Hz.
                    if (provider.WaveFormat.SampleRate != 44100) provider = new WdlResamplingSampleProvider(provider, 44100);
                    // Import stops at 30 seconds, matching Clip's limit.
                    var trimmed = new OffsetSampleProvider(provider) { Take = TimeSpan.FromSeconds(30) };
                    var pcmProvider = trimmed.ToWaveProvider16();
                    using (var output = new MemoryStream()) {
                        // The writer is disposed before ToArray, so the header sizes are final in
                        // the copied bytes.
                        using (var writer = new WaveFileWriter(output, pcmProvider.WaveFormat)) {
                            var buffer = new byte[16 * 1024]; int read;
                            while ((read = pcmProvider.Read(buffer, 0, buffer.Length)) > 0) writer.Write(buffer, 0, read);
                        }
                        pcm = output.ToArray();
                    }
                    // Output of 44 bytes or less is a header with no audio.
                    if (pcm.Length <= 44) throw new IOException("MP3 tidak mengandungi audio yang boleh dibaca.");
                }
            } catch (Exception e) { throw new IOException("MP3 tak dapat dibaca. Cuba file MP3 lain yang sah.", e); }
        } else throw new IOException("Pilih file MP3 atau WAV.");
        var dir = Path.Combine(Store.Home, "library"); Directory.CreateDirectory(dir);
        var display = Path.GetFileNameWithoutExtension(source);
        // The 8-hex-digit suffix keeps repeated imports of one source distinct. Friendly's pattern
        // also matches it.
        var file = Path.Combine(dir, display + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".wav");
        // Re-reading the written file makes an unreadable result fail here rather than at clip
        // time.
        File.WriteAllBytes(file, pcm); Wave.Read(file);
        return new Choice { Name = display, File = file, Kind = "custom" };
    }
}

internal static class SoundNames {
    static string PathName { get { return Path.Combine(Store.Home, "aliases.json"); } }
    /// <summary>
    /// Aliases are keyed by bare file name, not full path. A missing file yields an empty map.
    /// </summary>
    static Dictionary<string, string> Read() {
        return File.Exists(PathName) ? Store.Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathName)) : new Dictionary<string, string>();
    }
    public static string Get(string file, string fallback) {
        var values = Read(); string name; return values.TryGetValue(Path.GetFileName(file), out name) ? name : fallback;
    }
    public static void Set(string file, string name) {
        // The name is trimmed before the checks, so "  Owl  " is stored as "Owl". The
        // control-character test rejects line breaks and tabs.
        name = name.Trim();
        if (name.Length < 1 || name.Length > 48 || name.Any(char.IsControl)) throw new IOException("Nama mesti 1-48 aksara, tanpa line break.");
        Directory.CreateDirectory(Store.Home);
        var values = Read(); values[Path.GetFileName(file)] = name;
        // Writing a temp file and then replacing or moving it means aliases.json is never left
        // half-written. Each replace keeps a uniquely named backup.
        var temp = PathName + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temp, Store.Json.Serialize(values));
        if (File.Exists(PathName)) File.Replace(temp, PathName, PathName + ".backup-" + Guid.NewGuid().ToString("N"));
        else File.Move(temp, PathName);
    }


    /// <summary>
    /// An existing alias wins. A file whose name lacks the hex suffix keeps the fallback. Otherwise
    /// the first unused pool name is saved, so later calls return the same name.
    /// </summary>
    public static string Friendly(string file, string fallback) {
        var names = Read();
        var name = Path.GetFileName(file);
        string assigned;
        if (names.TryGetValue(name, out assigned)) return assigned;
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, "-[a-f0-9]{6,8}\\.wav$")) return fallback;
        string[] pool = @"Falcon,Raven,Robin,Swift,Kestrel,Finch,Heron,Kingfisher,Eagle,Owl,Hawk,Sparrow,Swallow,Oriole,Wren,Lark,Thrush,Starling,Magpie,Jay,Dove,Pigeon,Crane,Stork,Ibis,Egret,Pelican,Flamingo,Swan,Goose,Duck,Teal,Puffin,Tern,Gull,Albatross,Condor,Osprey,Harrier,Merlin,Peregrine,Parrot,Macaw,Cockatoo,Toucan,Woodpecker,Nightingale,Warbler,Hummingbird,Quail".Split(',');
        assigned = pool.FirstOrDefault(x => !names.Values.Contains(x));
        // Once all 50 pool names are taken, the first free "Falcon n" is used, starting at 1.
        if (assigned == null) { int n = 1; while (names.Values.Contains("Falcon " + n)) n++; assigned = "Falcon " + n; }
        Set(file, assigned);
        return assigned;
    }

    /// <summary>
    /// Looks names up in a separate renamed-labels map; names not in the map come back unchanged.
    /// </summary>
    public static string ResolveLabel(string name) {
        var path = Path.Combine(Store.Home, "renamed-labels.json");
        if (!File.Exists(path)) return name;
        var labels = Store.Json.Deserialize<Dictionary<string,string>>(File.ReadAllText(path));
        string value; return labels.TryGetValue(name, out value) ? value : name;
    }
    /// <summary>
    /// Returns the raw text, or null on cancel. Length and character checks happen later in Set.
    /// </summary>
    public static string Ask(IWin32Window owner, string current) {
        using (var form = new Form { Text = "Rename bunyi", ClientSize = new Size(380, 145), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(16, 17, 27), ForeColor = Color.White }) {
            var label = new Label { Text = "Nama paparan (maksimum 48 aksara)", Left = 18, Top = 16, Width = 345, Height = 22, Font = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel) };
            var box = new TextBox { Text = current, MaxLength = 48, Left = 18, Top = 45, Width = 344, Font = new Font("Segoe UI", 15f, FontStyle.Regular, GraphicsUnit.Pixel) };
            var ok = new SoftButton { Text = "Simpan", Left = 204, Top = 90, Width = 158, DialogResult = DialogResult.OK, Fill = Color.FromArgb(124, 58, 237) };
            var cancel = new SoftButton { Text = "Batal", Left = 18, Top = 90, Width = 158, DialogResult = DialogResult.Cancel };
            form.Controls.AddRange(new Control[] { label, box, ok, cancel });
            // Enter triggers the OK button and Escape the cancel button.
            form.AcceptButton = ok; form.CancelButton = cancel;
            // Focusing and selecting on Shown means typing replaces the current name at once.
            form.Shown += (_, __) => { box.Focus(); box.SelectAll(); };
            return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
        }
    }
}
