/*
 * The picker form that Program.Main starts. It shows the current sound of both targets (the JSON
 * state file and config.toml), lists the built-in choices and the imported library, and runs each
 * job through the existing code: AudioImport, Wave.Clip, SoundNames, Store and ConfigSound. Every
 * result and error lands in the status line.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Media;
using System.Windows.Forms;

/// <summary>
/// A flat button painted in Fill; a button that sets no Fill keeps the dark default.
/// </summary>
internal sealed class SoftButton : Button {
    public SoftButton() {
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Height = 36;
        ForeColor = Color.White; Font = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
        Fill = Color.FromArgb(44, 46, 64);
    }
    public Color Fill { get { return BackColor; } set { BackColor = value; } }
}

internal sealed class Picker : Form {
    readonly Label stateLabel, configLabel, status;
    readonly ListBox list;
    readonly NumericUpDown start, end;
    /// <summary>
    /// Kept in a field so the player is not collected while it plays.
    /// </summary>
    SoundPlayer player;

    public Picker() {
        Text = "Bunyi notifikasi Codex"; ClientSize = new Size(560, 470); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
        BackColor = Color.FromArgb(16, 17, 27); ForeColor = Color.White;
        var small = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel);
        var title = new Label { Text = "Bunyi notifikasi", Left = 18, Top = 14, Width = 520, Height = 30, Font = new Font("Segoe UI", 22f, FontStyle.Bold, GraphicsUnit.Pixel) };
        stateLabel = new Label { Left = 18, Top = 50, Width = 520, Height = 20, Font = small };
        configLabel = new Label { Left = 18, Top = 72, Width = 520, Height = 20, Font = small };
        list = new ListBox { Left = 18, Top = 102, Width = 360, Height = 220, BackColor = Color.FromArgb(28, 30, 44), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 15f, FontStyle.Regular, GraphicsUnit.Pixel) };
        var import = new SoftButton { Text = "Import MP3/WAV", Left = 394, Top = 102, Width = 148 };
        var rename = new SoftButton { Text = "Rename", Left = 394, Top = 146, Width = 148 };
        var preview = new SoftButton { Text = "Preview", Left = 394, Top = 190, Width = 148 };
        var startLabel = new Label { Text = "Mula (saat)", Left = 18, Top = 340, Width = 90, Font = small };
        start = new NumericUpDown { Left = 110, Top = 336, Width = 80, DecimalPlaces = 2, Increment = .01m, Maximum = 30, Font = small };
        var endLabel = new Label { Text = "Tamat (saat)", Left = 210, Top = 340, Width = 90, Font = small };
        end = new NumericUpDown { Left = 302, Top = 336, Width = 80, DecimalPlaces = 2, Increment = .01m, Maximum = 30, Font = small };
        var restore = new SoftButton { Text = "Restore", Left = 18, Top = 380, Width = 158 };
        var apply = new SoftButton { Text = "Apply", Left = 384, Top = 380, Width = 158, Fill = Color.FromArgb(124, 58, 237) };
        status = new Label { Left = 18, Top = 426, Width = 524, Height = 40, Font = small, ForeColor = Color.FromArgb(190, 192, 210) };
        Controls.AddRange(new Control[] { title, stateLabel, configLabel, list, import, rename, preview, startLabel, start, endLabel, end, restore, apply, status });
        list.SelectedIndexChanged += (_, __) => Run(null, ShowTrim);
        import.Click += (_, __) => {
            using (var dialog = new OpenFileDialog { Filter = "Audio (*.mp3;*.wav)|*.mp3;*.wav", Title = "Pilih bunyi" })
                if (dialog.ShowDialog(this) == DialogResult.OK) Import(dialog.FileName);
        };
        rename.Click += (_, __) => Run(null, () => {
            var choice = Custom();
            var text = SoundNames.Ask(this, SoundNames.Get(choice.File, choice.Name));
            if (text == null) return;
            SoundNames.Set(choice.File, text);
            choice.Name = SoundNames.Get(choice.File, choice.Name);
            // Setting the item again makes the list redraw its text.
            list.Items[list.SelectedIndex] = choice;
            status.Text = "Nama disimpan.";
        });
        preview.Click += (_, __) => Preview();
        apply.Click += (_, __) => ApplyChoice();
        restore.Click += (_, __) => Restore();
        list.Items.AddRange(new object[] { new Choice { Name = "Default", Kind = "default" }, new Choice { Name = "Classic", Kind = "classic" }, new Choice { Name = "None", Kind = "none" } });
        var library = Path.Combine(Store.Home, "library");
        if (Directory.Exists(library))
            foreach (var file in Directory.GetFiles(library, "*.wav"))
                list.Items.Add(new Choice { Name = SoundNames.Friendly(file, Path.GetFileNameWithoutExtension(file)), File = file, Kind = "custom" });
        list.SelectedIndex = 0;
        ShowCurrent();
    }

    Choice Selected { get { return (Choice)list.SelectedItem; } }

    Choice Custom() {
        if (Selected == null || Selected.Kind != "custom") throw new IOException("Pilih bunyi custom dahulu.");
        return Selected;
    }

    /// <summary>
    /// Runs one job; done, when given, is shown on success, and any error's message instead.
    /// </summary>
    void Run(string done, Action job) {
        try { job(); if (done != null) status.Text = done; }
        catch (Exception e) { status.Text = e.Message; }
    }

    void ShowCurrent() {
        stateLabel.Text = "Semasa (state JSON): " + Store.Current();
        configLabel.Text = "Semasa (config.toml): " + ConfigSound.Current();
    }

    /// <summary>
    /// Only a custom choice can be trimmed; end starts at its length, cut down to two decimals so
    /// it never passes the end of the data.
    /// </summary>
    void ShowTrim() {
        var custom = Selected != null && Selected.Kind == "custom";
        start.Enabled = end.Enabled = custom;
        start.Value = 0;
        end.Value = custom ? (decimal)Math.Floor(Math.Min(30, Wave.Read(Selected.File).Seconds) * 100) / 100 : 0;
    }

    public void Import(string file) {
        Run("Bunyi diimport.", () => {
            var choice = AudioImport.Import(file);
            choice.Name = SoundNames.Friendly(choice.File, choice.Name);
            list.SelectedIndex = list.Items.Add(choice);
        });
    }

    public void Preview() {
        Run("Sedang dimainkan.", () => {
            var choice = Selected;
            if (choice.Kind == "custom") player = new SoundPlayer(new MemoryStream(Wave.Clip(choice.File, (double)start.Value, (double)end.Value)));
            else if (choice.Kind == "default") player = new SoundPlayer(CodexAssets.FileFor("codex-notification.wav"));
            else throw new IOException("Tiada fail bunyi untuk " + choice.Name + " di sini.");
            // Load reads the file now, so a missing one is reported here, not on the player thread.
            player.Load(); player.Play();
        });
    }

    /// <summary>
    /// Writes the selection into each target whose file exists.
    /// </summary>
    public void ApplyChoice() {
        Run("Bunyi digunakan.", () => {
            bool state = File.Exists(Store.State), config = File.Exists(ConfigSound.PathName);
            if (!state && !config) throw new IOException("Fail setting Codex tidak ditemui.");
            var value = Store.Selection(Selected, (double)start.Value, (double)end.Value);
            try {
                if (state) Store.Apply(value, null);
                if (config) ConfigSound.Apply(value, null);
            } finally { ShowCurrent(); }
        });
    }

    /// <summary>
    /// Puts back the latest backup of each target that has one.
    /// </summary>
    public void Restore() {
        Run("Bunyi sebelum ini dipulihkan.", () => {
            string state = Store.LatestBackup(), config = ConfigSound.LatestBackup();
            if (state == null && config == null) throw new IOException("Tiada backup untuk dipulihkan.");
            try {
                if (state != null) Store.Apply(null, Store.Json.Deserialize<SoundBackup>(File.ReadAllText(state)));
                if (config != null) ConfigSound.Apply(null, Store.Json.Deserialize<SoundBackup>(File.ReadAllText(config)));
            } finally { ShowCurrent(); }
        });
    }

    /// <summary>
    /// Saves a PNG of the form as shown.
    /// </summary>
    public void Render(string path) {
        // The screen copy holds the child controls too; Mono's DrawToBitmap paints the form alone.
        Refresh(); Application.DoEvents();
        using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height)) {
            using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
            bitmap.Save(path, ImageFormat.Png);
        }
    }
}
