/*
 * One test a job, through the program's own code. Before each test Store's and ConfigSound's paths
 * point at a new temporary folder, so the real files are never touched; the runner takes the tests
 * one at a time (-parallel none), since those paths are static.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public sealed class PickerTests : IDisposable {
    /// <summary>
    /// Restore must bring the state file back to exactly this text, with the unrelated "other" key
    /// kept, as checked after Restore.
    /// </summary>
    const string State = "{\"electron-persisted-atom-state\":{\"other\":1}}";
    /// <summary>
    /// Like State, this is the exact config.toml text that Restore is expected to put back.
    /// </summary>
    const string Config = "[desktop]\nnotifications-sound = \"default\"\nother = 1\n";
    /// <summary>
    /// A new Guid per test instance gives each test its own folder, which Dispose deletes with
    /// everything in it.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "SoundPickerTests-" + Guid.NewGuid().ToString("N"));
    readonly string wav;

    public PickerTests() {
        // These static paths must be set before any Picker is built, because its constructor lists
        // the library under Store.Home and reads both targets.
        Store.Home = Path.Combine(temp, "home");
        Store.State = Path.Combine(temp, "state.json");
        Store.Sounds = Path.Combine(temp, "sounds");
        ConfigSound.PathName = Path.Combine(temp, "config.toml");
        Directory.CreateDirectory(temp);
        File.WriteAllText(Store.State, State);
        File.WriteAllText(ConfigSound.PathName, Config);
        wav = Path.Combine(temp, "tone.wav");
        // The imported tone's length sets the end box; ShowTrim floors it to two decimals, so a
        // length between 0.67 and 0.68 s shows as .67.
        Wave.Tone(wav, new[] { 440.0, 660, 880 });
    }

    public void Dispose() { Directory.Delete(temp, true); }

    /// <summary>
    /// Controls come back in the order Picker added them, so the indexes are fixed: [0] and [1] of
    /// NumericUpDown are start and end, and [1] of Label is the state line.
    /// </summary>
    static T[] All<T>(Control form) { return form.Controls.OfType<T>().ToArray(); }
    /// <summary>
    /// The status label is the last Label Picker adds.
    /// </summary>
    static string Status(Picker picker) { return All<Label>(picker).Last().Text; }

    [Fact]
    public void SelfTestAndConfigCheckPass() {
        var output = Path.Combine(temp, "out");
        Tests.Run(output);
        ConfigChecks.Run(output);
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(output, "self-test.txt")));
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(output, "config-check.txt")));
    }

    [Fact]
    public void ImportCheckDecodesMp3() {
        var output = Path.Combine(temp, "out");
        ImportChecks.Run(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tone.mp3"), output);
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(output, "import-check.txt")));
        // The tone lasts 1.2 s; the decoder adds at most a frame or two of padding.
        Assert.Equal(1.2, Wave.Read(Directory.GetFiles(Path.Combine(output, "isolated-library", "library")).Single()).Seconds, 1);
    }

    [Fact]
    public void PickerImportsTrimsAppliesAndRestores() {
        using (var picker = new Picker()) {
            picker.Import(wav);
            // Import selects the item it has just added, so SelectedItem is the imported choice.
            var choice = (Choice)All<ListBox>(picker)[0].SelectedItem;
            Assert.Equal("custom", choice.Kind);
            var trim = All<NumericUpDown>(picker);
            Assert.Equal(.67m, trim[1].Value);
            // Trimming from 0.1 s to 0.3 s should leave a 0.2 s clip, which is checked to three
            // decimals below.
            trim[0].Value = .1m; trim[1].Value = .3m;
            picker.ApplyChoice();
            Assert.Equal("Bunyi digunakan.", Status(picker));
            Assert.Equal(choice.Name, Store.Current());
            Assert.Equal(choice.Name, ConfigSound.Current());
            Assert.Contains(choice.Name, All<Label>(picker)[1].Text);
            // After Apply, the sounds folder should hold a single file: the trimmed clip.
            Assert.Equal(.2, Wave.Read(Directory.GetFiles(Store.Sounds).Single()).Seconds, 3);
            picker.Restore();
            Assert.Equal("Bunyi sebelum ini dipulihkan.", Status(picker));
            Assert.Equal(State, File.ReadAllText(Store.State));
            Assert.Equal(Config, File.ReadAllText(ConfigSound.PathName));
        }
    }

    [Fact]
    public void PickerReportsBadTrimAndMissingFiles() {
        using (var picker = new Picker()) {
            // Nothing has been applied yet, so neither target has a backup and Restore reports
            // that.
            picker.Restore();
            Assert.Equal("Tiada backup untuk dipulihkan.", Status(picker));
            picker.Import(wav);
            var trim = All<NumericUpDown>(picker);
            // A start after the end is rejected while ApplyChoice runs, and the asserts that
            // follow show that neither target nor the sounds folder was written.
            trim[0].Value = .5m; trim[1].Value = .2m;
            picker.ApplyChoice();
            Assert.Equal("Pilih petikan 0-30 saat yang sah.", Status(picker));
            Assert.Equal(State, File.ReadAllText(Store.State));
            Assert.Equal(Config, File.ReadAllText(ConfigSound.PathName));
            Assert.False(Directory.Exists(Store.Sounds));
            // With both target files gone, ApplyChoice fails its own existence check before any
            // write.
            File.Delete(Store.State); File.Delete(ConfigSound.PathName);
            picker.ApplyChoice();
            Assert.Equal("Fail setting Codex tidak ditemui.", Status(picker));
        }
    }

    [Fact]
    public void PickerPreviewsCustomAndRefusesNone() {
        using (var picker = new Picker()) {
            picker.Import(wav);
            picker.Preview();
            Assert.Equal("Sedang dimainkan.", Status(picker));
            // Index 2 is the built-in "None" choice, which Preview refuses because it has no sound
            // file.
            All<ListBox>(picker)[0].SelectedIndex = 2;
            picker.Preview();
            Assert.Equal("Tiada fail bunyi untuk None di sini.", Status(picker));
        }
    }

    [Fact]
    public void RenameTrimsAndRefusesEmptyName() {
        // Set stores the name without its surrounding spaces, and a name that is only whitespace
        // throws and leaves the old name in place.
        SoundNames.Set(wav, "  Owl  ");
        Assert.Equal("Owl", SoundNames.Get(wav, "tone"));
        Assert.Throws<IOException>(() => SoundNames.Set(wav, " "));
        Assert.Equal("Owl", SoundNames.Get(wav, "tone"));
    }

    [Fact]
    public void StartRendersPickerToPng() {
        var png = Path.Combine(temp, "picker.png");
        // Runs the built program under mono with --render, which saves the picker as a PNG at the
        // given path.
        var start = new ProcessStartInfo("mono", "SoundPicker.exe --render \"" + png + "\"") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        // The program's default paths lie under HOME, so the real files stay untouched.
        start.EnvironmentVariables["HOME"] = temp;
        // WaitForExit returns false if the process is still running after 60 seconds, which fails
        // the test.
        using (var process = Process.Start(start)) Assert.True(process.WaitForExit(60000));
        using (var image = new Bitmap(png)) {
            // The PNG should match the form's client size of 560 by 470 pixels.
            Assert.Equal(new Size(560, 470), image.Size);
            // The Apply button's fill shows that the child controls are in the picture.
            Assert.Equal(Color.FromArgb(124, 58, 237), image.GetPixel(395, 398));
        }
    }
}
