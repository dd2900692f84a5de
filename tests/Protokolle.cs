/*
 * Checks the PDF reports, printing, tablet pairing and signed handover protocols through the
 * window. The PDFs the App writes are read back as plain text with the pdftotext program, so their
 * content can be matched with regular expressions. Tablet calls run on background threads while
 * the test polls the open dialog, because the App answers them while its dialog is shown. Ok and
 * Pdf are dialog answers that several tests reuse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Ablauf;

/// <summary>
/// Reports, tablet pairing and signed protocols, through App with the tablet stand-in on 127.0.0.1.
/// </summary>
public class Protokolle {
    /// <summary>
    /// The output argument "-" makes pdftotext write to standard output. All output is read before
    /// WaitForExit, so a full pipe cannot block the child process. The path is quoted in case it
    /// contains spaces.
    /// </summary>
    public static string Text(string pdf) {
        var p = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true });
        string t = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return t;
    }
    static readonly Action<Form> Ok = f => f.DialogResult = DialogResult.OK;
    /// <summary>
    /// Answers a preview dialog: it clicks «PDF speichern», then runs danach, or clicks
    /// «Schliessen» when none is given.
    /// </summary>
    static Action<Form> Pdf(Action<Form> danach = null) { return f => { Klicken(f, "PDF speichern"); (danach ?? (x => Klicken(x, "Schliessen")))(f); }; }

    [Fact] public void BerichteAlsPdfUndDruck() {
        string ordner = Beispiel(), ziel = NeuerOrdner(); var app = Starten(ordner); var db = Lesen<Speicher>(app, "db");
        Antworten(() => Klicken(app, "Liste als PDF"), f => Datei(f, Path.Combine(ziel, "kasten.pdf")), Ok);
        Assert.Matches("(?s)Flur.*Rückwand.*A1.*Hauptstrasse 1.*Tür 1.*B2.*Müller", Text(Path.Combine(ziel, "kasten.pdf")));
        // The loan list is filtered before export, so the report holds only the matching rows.
        Rufen(app, "Ansicht", true); Lesen<TextBox>(app, "suche").Text = "Bahnhof";
        Antworten(() => Klicken(app, "PDF speichern"), f => Datei(f, Path.Combine(ziel, "ausleihen.pdf")), Ok);
        Assert.Matches("(?s)Bahnhof.*B2.*Müller.*10", Text(Path.Combine(ziel, "ausleihen.pdf")));
        Rufen(app, "Ansicht", false);
        Antworten(() => Klicken(app, "Verlauf"), Pdf(), f => Datei(f, Path.Combine(ziel, "verlauf.pdf")), Ok);
        Assert.Contains("Schlüssel B2 · Ausgabe an Müller", Text(Path.Combine(ziel, "verlauf.pdf")));
        // Key history and return protocol go to the cabinet's folder, the group list to the group's.
        Kasten k = Lesen<Bestand>(app, "daten").Kaesten[0];
        // The key dialog ticks its only check box, opens the history and books the return. Each of
        // the two following Pdf and Ok pairs then saves one document.
        Antworten(() => Rufen(app, "DirektBuchen", k, k.Schluessel[1]), f => { Alles(f).OfType<CheckBox>().Single().Checked = true; Klicken(f, "Historie anzeigen"); Klicken(f, "Rückgabe buchen"); },
            Pdf(), Ok, Pdf(), Ok);
        // The files are sorted by path, and the assertions expect the history first and the return
        // protocol second.
        string[] pdfs = Directory.GetFiles(db.Zielordner("Flur", null, "")).OrderBy(x => x).Select(Text).ToArray();
        Assert.Matches("(?s)Historie.*B2.*Ausgabe an Müller", pdfs[0]); Assert.Matches("(?s)Rückgabeprotokoll.*B2.*Müller.*Prüferin", pdfs[1]);
        Rufen(app, "Speichern", (Action<Bestand>)(b => { var g = new Gruppe { Name = "Nord" }; b.Gruppen.Add(g); b.Kaesten[0].Schluessel[0].Gruppen.Add(g.Id); }));
        Rufen(app, "AnsichtGruppe", "");
        Antworten(() => Klicken(app, "PDF speichern"), Ok);
        // The group report lands in the folder that Zielordner returns for the group's Id, and it
        // is the only file there.
        Assert.Matches("(?s)Nord.*A1.*Im Kasten", Text(Directory.GetFiles(db.Zielordner("", null, Stand(app).Gruppen[0].Id)).Single()));
        // Printing opens the print dialog, or reports that no printer is installed.
        Antworten(() => Klicken(app, "Drucken"), f => Alles(f).OfType<Button>().OrderBy(b => b.Text != "Cancel").First().PerformClick());
        app.Close();
    }

    [Fact] public void TabletKoppelnPerQrUndPerCode() {
        var app = Starten(); string bild = Path.Combine(NeuerOrdner(), "qr.png"), code = null; string[] gespeichert = null;
        Antworten(() => Klicken(app, "Tablet verbinden"), f => {
            // The loopback address is added and selected, so the pairing service listens where the
            // background thread can reach it.
            var ip = Alles(f).OfType<ComboBox>().Single(); ip.SelectedIndex = ip.Items.Add("127.0.0.1");
            var qr = Alles(f).OfType<PictureBox>().Single(); Warten(() => qr.Image != null); qr.Image.Save(bild);
            // Pairing by QR code runs on its own thread, because the dialog must keep handling the
            // request while the test waits.
            string key = null; var t = new Thread(() => key = Tablet.Koppeln(Tablet.QrLesen(bild), null)); t.Start();
            Warten(() => !t.IsAlive); Warten(() => Texte(f).Contains("Tablet verbunden"));
            // Verbindung returns the stored address and the key that the tablet side received.
            Assert.Equal(new[] { "127.0.0.1", key }, (string[])Rufen(app, "Verbindung"));
            // Pairing by code: a wrong code is refused, the shown one pairs.
            for (int i = 0; i < 2; i++) {
                Klicken(f, "QR-Code anzeigen"); code = null; key = null;
                t = new Thread(() => { try { key = Tablet.Koppeln("127.0.0.1", c => code = c); } catch (InvalidOperationException) { } }); t.Start();
                Warten(() => code != null && Knopf(f, "Verbinden").Enabled);
                // In the first round the entered code is chosen so that it always differs from the
                // shown one. In the second round the shown code is entered.
                Alles(f).OfType<TextBox>().Single().Text = i == 0 ? (code == "0000" ? "1111" : "0000") : code; Klicken(f, "Verbinden"); Warten(() => !t.IsAlive);
                Warten(() => Texte(f).Contains(i == 0 ? "falsch" : "Tablet verbunden"));
            }
            gespeichert = (string[])Rufen(app, "Verbindung"); Assert.Equal(key, gespeichert[1]);
            // Deaktivieren removes the stored pairing, as the file check after the dialog shows.
            Klicken(f, "Deaktivieren"); });
        Assert.False(File.Exists(Profil("Tablet.dat"))); app.Close();
    }

    [Fact] public void UnterschriebenesProtokollWirdAbgelegt() {
        var app = Starten(Beispiel()); Kasten k = Lesen<Bestand>(app, "daten").Kaesten[0];
        // Writes Tablet.dat as address and key joined by a bar, protected with DPAPI for the
        // current user, so the App finds a paired tablet.
        File.WriteAllBytes(Profil("Tablet.dat"), ProtectedData.Protect(Encoding.UTF8.GetBytes("127.0.0.1|geheim"), null, DataProtectionScope.CurrentUser));
        Antworten(() => Rufen(app, "DirektBuchen", k, k.Schluessel[0]), f => { Feld(f, "Ausgabe an").Text = "Jäger"; Klicken(f, "Ausgabe buchen"); }, f => {
            // A wrong key is refused on the tablet side, and the dialog reports it.
            Assert.Throws<InvalidOperationException>(() => Tablet.Unterschreiben("127.0.0.1", "falsch", "Eva"));
            Warten(() => Texte(f).Contains("falschem Schlüssel"));
            string ablage = null; var t = new Thread(() => ablage = Tablet.Unterschreiben("127.0.0.1", "geheim", "Jana Jäger")); t.Start();
            Warten(() => !t.IsAlive); Warten(() => Texte(f).Contains("abgelegt")); Assert.NotNull(ablage); Klicken(f, "Schliessen"); });
        Schluessel s = Stand(app).Kaesten[0].Schluessel[0];
        // Speicher.Beleg picks a file name out of a history line. Exactly one line must carry one:
        // the line for the signed protocol.
        string beleg = s.Historie.Select(Speicher.Beleg).Single(x => x != null);
        // The file name is relative to the folder that holds Bestand.xml.
        Assert.Matches("(?s)Übergabeprotokoll.*A1.*Jäger.*Unterschrieben von Jana Jäger", Text(Path.Combine(Path.GetDirectoryName(Lesen<Speicher>(app, "db").Datei), beleg)));
        Assert.Contains(beleg, Lesen<Bestand>(app, "daten").Kaesten[0].Schluessel[0].Historie.Last()); app.Close();
        // Removing the pairing lets later tests start without a tablet.
        File.Delete(Profil("Tablet.dat"));
    }
}
