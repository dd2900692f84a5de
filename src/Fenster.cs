using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Base of every window: the shared colours and the factories for labels, rows and buttons.
/// </summary>
class Fenster : Form {
    public static readonly Color Blau = Color.FromArgb(22, 52, 82), Gruen = Color.FromArgb(20, 122, 96), Gold = Color.FromArgb(244, 204, 92), Hell = Color.FromArgb(240, 244, 247);

    public Fenster() { Font = new Font("Segoe UI", 10); BackColor = Hell; ForeColor = Blau; StartPosition = FormStartPosition.CenterScreen; }

    public static Label Textfeld(string text, int breite, int hoehe, float groesse) { return new Label { Text = text, Width = breite, Height = hoehe, Font = new Font("Segoe UI", groesse), UseMnemonic = false }; }
    /// <summary>
    /// A row that places its controls from left to right without wrapping.
    /// </summary>
    public static FlowLayoutPanel Zeile(int breite, int hoehe) { return new FlowLayoutPanel { Width = breite, Height = hoehe, FlowDirection = FlowDirection.LeftToRight, WrapContents = false }; }
    /// <summary>
    /// White flat button; hervorheben gives the green style of the main action.
    /// </summary>
    public static Button Knopf(string text, int breite, Action klick, bool hervorheben = false) {
        var b = new Button { Text = text, Width = breite, Height = 40, FlatStyle = FlatStyle.Flat, UseMnemonic = false, Cursor = Cursors.Hand,
            BackColor = hervorheben ? Gruen : Color.White, ForeColor = hervorheben ? Color.White : Blau, Margin = new Padding(3, 3, 3, 5) };
        b.FlatAppearance.BorderColor = hervorheben ? Gruen : Color.FromArgb(190, 205, 216);
        b.Click += (o, e) => klick(); return b;
    }
    public static bool Ja(string frage) { return MessageBox.Show(frage, "Schlüsselraum", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes; }
    public static void Fehler(Exception x) { MessageBox.Show(x.Message, "Schlüsselraum", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
}

/// <summary>
/// Modal dialog of fixed size: Inhalt scrolls from top to bottom, Leiste holds the cancel button
/// at index 0, then the action added by Aktion, then any further buttons.
/// </summary>
class Dialog : Fenster {
    public FlowLayoutPanel Inhalt = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18, 14, 8, 8) };
    public FlowLayoutPanel Leiste = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(14, 8, 8, 4), BackColor = Color.White };

    public Dialog(string titel, int hoehe) {
        Text = titel; Width = 500; Height = hoehe; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        Button abbrechen = Knopf("Abbrechen", 120, () => DialogResult = DialogResult.Cancel);
        Leiste.Controls.Add(abbrechen); CancelButton = abbrechen;
        Controls.Add(Inhalt); Controls.Add(Leiste);
    }
    /// <summary>
    /// The action runs first; only when it does not throw does the dialog close with OK. An error
    /// is shown and the dialog stays open.
    /// </summary>
    public void Aktion(string text, Action aktion, bool hervorheben) {
        Leiste.Controls.Add(Knopf(text, Math.Max(140, TextRenderer.MeasureText(text, Font).Width + 30), () => { try { aktion(); DialogResult = DialogResult.OK; } catch (Exception x) { Fehler(x); } }, hervorheben));
    }
    public void Info(string text, int hoehe) { Inhalt.Controls.Add(Textfeld(text, 440, hoehe, 10)); }
    public TextBox Feld(string beschriftung, string wert) {
        Inhalt.Controls.Add(Textfeld(beschriftung, 440, 24, 9));
        var feld = new TextBox { Width = 434, Text = wert }; Inhalt.Controls.Add(feld); return feld;
    }
}

/// <summary>
/// The name that signs every history entry: the Windows name until a stored profile is loaded or
/// a name is saved.
/// </summary>
static class Benutzer {
    public static string Name = Environment.UserName;
    public static bool Laden(string pfad) {
        if (!File.Exists(pfad)) return false;
        string name = File.ReadAllText(pfad).Trim();
        if (name != "") Name = name;
        return name != "";
    }
    public static void Speichern(string pfad, string name) {
        name = name.Trim();
        if (name == "") throw new ArgumentException("Bitte einen Namen eingeben.");
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)); File.WriteAllText(pfad, name); Name = name;
    }
}
