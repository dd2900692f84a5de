/*
 * Tests the rules the jobs rest on, mostly on model objects built in code rather than through the
 * window. The topics are refused and accepted bookings, warning colours and day counts, hook
 * capacity, Bestand.Pruefen, locking and versioning of the shared file, the tablet service's
 * refusals, and report rows following the grid's sort. Kasten and Tag build a one-key cabinet and
 * dates relative to today.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static Ablauf;

/// <summary>
/// The rules the jobs rest on: bookings, corrections, colours and days, capacity, Pruefen, the
/// shared file, the tablet's refusals and the order of report rows.
/// </summary>
public class Regeln {
    /// <summary>
    /// Builds a cabinet with a single key and hands that key out, so tests can book on it.
    /// </summary>
    static Kasten Kasten(out Schluessel s) { var k = new Kasten { Name = "Flur" }; s = new Schluessel { Nummer = "7" }; k.Schluessel.Add(s); return k; }
    static string Tag(int tage) { return Ausgabe.Tag(DateTime.Today.AddDays(tage)); }

    [Theory]
    [InlineData(" ", "", "", "wer den Schlüssel")]
    [InlineData("Ute", "31.02.2025", "", "TT.MM.JJJJ")]
    [InlineData("Ute", "+1", "", "Zukunft")]
    [InlineData("Ute", "-2", "-3", "vor dem Ausgabedatum")]
    public void AusgabeVerweigertFehlerOhneEintrag(string person, string datum, string bis, string meldung) {
        // Strings of one or two characters become dates relative to today: "+1" is tomorrow and
        // "-3" is three days ago. Empty and longer strings pass unchanged, so "31.02.2025" reaches
        // Buchen as written.
        Kasten k = Kasten(out Schluessel s); Func<string, string> tag = t => t.Length > 0 && t.Length < 3 ? Tag(int.Parse(t)) : t;
        var x = Assert.Throws<ArgumentException>(() => s.Buchen(k, person, tag(datum), tag(bis)));
        // A refused booking leaves no state, history or cabinet log behind.
        Assert.Contains(meldung, x.Message); Assert.False(s.Unterwegs()); Assert.Empty(s.Historie); Assert.Empty(k.Verlauf);
    }

    [Fact] public void AusgabeRueckgabeUndKorrektur() {
        Kasten k = Kasten(out Schluessel s); Benutzer.Name = "Ida";
        // Correcting a key that is not lent is refused.
        Assert.Throws<InvalidOperationException>(() => s.Korrigieren(k, "Ute", "", ""));
        // An empty issue date means now; the person's name is trimmed.
        s.Buchen(k, " Ute ", "", Tag(2));
        Assert.Equal(new[] { "Ute", Tag(0), Tag(2) }, new[] { s.Person, s.Kalendertag(), s.Bis }); Assert.Matches(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d$", s.Seit);
        // An unchanged issue day keeps the time of the issue; a new day replaces it.
        string seit = s.Seit; s.Korrigieren(k, "Uta", Tag(0), ""); Assert.Equal(new[] { seit, "Uta", "" }, new[] { s.Seit, s.Person, s.Bis });
        // A return date before the issue date is refused in corrections too.
        Assert.Throws<ArgumentException>(() => s.Korrigieren(k, "Uta", Tag(-1), Tag(-2)));
        s.Korrigieren(k, "Uta", Tag(-1), ""); Assert.Equal(Tag(-1), s.Seit);
        // Buchen with an empty person books the return.
        s.Buchen(k, "", "", "");
        Assert.Equal(new[] { "", "", "Uta" }, new[] { s.Person, s.Seit, s.ZurueckVon }); Assert.Matches(@"^\d\d\.\d\d\.\d{4} ", s.ZurueckAm);
        // Four history lines come from the issue, two accepted corrections and the return; the
        // refused correction added none.
        Assert.Equal(4, s.Historie.Count); Assert.All(k.Verlauf, z => Assert.Contains("   Ida   Schlüssel 7 · ", z)); Assert.EndsWith("Ida   Rückgabe von Uta", s.Historie[3]);
    }

    [Fact] public void WarnfarbenTageUndFristen() {
        var b = new Bestand { GelbAb = 3, RotAb = 5 }; Kasten(out Schluessel s); s.Person = "Ute";
        // With GelbAb 3 and RotAb 5, a 2-day loan is normal, 3 days is yellow and 5 days is red,
        // so both limits count from the day they name.
        foreach (var fall in new[] { Tuple.Create(-2, Warnung.Normal), Tuple.Create(-3, Warnung.Gelb), Tuple.Create(-5, Warnung.Rot) }) {
            s.Seit = Tag(fall.Item1) + " 08:30"; Assert.Equal(fall.Item2, b.Farbe(s, DateTime.Today)); Assert.Equal(-fall.Item1, Ausgabe.Tage(s.Seit, DateTime.Today));
        }
        // Unknown issue date: no day count, normal colour; a passed return date is always red.
        s.Seit = ""; Assert.Null(Ausgabe.Tage(s.Seit, DateTime.Today)); Assert.Equal(Warnung.Normal, b.Farbe(s, DateTime.Today));
        // A return date of today is only overdue from the next day on.
        s.Bis = Tag(0); Assert.False(s.Ueberfaellig(DateTime.Today)); Assert.True(s.Ueberfaellig(DateTime.Today.AddDays(1)));
        // A date that cannot be read gives DateTime.MinValue.
        Assert.Equal(Warnung.Rot, b.Farbe(s, DateTime.Today.AddDays(1))); Assert.Equal(DateTime.MinValue, Ausgabe.Zeitpunkt("–"));
    }

    [Fact] public void KapazitaetUndPruefen() {
        // Standard covers every hook without its own limit; SetLimit with null removes the hook's
        // limit.
        var f = new Flaeche { Standard = 2 }; f.SetLimit(3, 5);
        Assert.Equal(new[] { 2, 5 }, new[] { f.Limit(1), f.Limit(3) }); f.SetLimit(3, null); Assert.Equal(2, f.Limit(3));
        Action<Bestand>[] falsch = { b => b.Kaesten[0].Name = " ", b => b.Gruppen.Add(new Gruppe()), b => b.Kaesten[0].Schluessel[0].Nummer = "", b => b.GelbAb = b.RotAb };
        // Each faulty change is applied to a fresh Bestand that first passes Pruefen, so every
        // throw comes from that one change alone.
        foreach (var fehler in falsch) { var b = new Bestand(); b.Kaesten.Add(Kasten(out _)); b.Pruefen(); fehler(b); Assert.Throws<InvalidDataException>(() => b.Pruefen()); }
    }

    [Fact] public void SpeicherSperrtVerweigertUndLaesstNichtsHalb() {
        string ordner = Beispiel(); var db = new Speicher(ordner); int v = db.Laden().Version;
        // The file stays locked while a change runs; a refused change stores nothing.
        db.Aendern(v, b => Assert.Throws<IOException>(() => new Speicher(ordner).Laden()));
        // After the first change the version is v + 1. An invalid change at that version is
        // refused by the check.
        Assert.Throws<InvalidDataException>(() => db.Aendern(v + 1, b => b.Kaesten[0].Name = ""));
        // The old version v is stale, so the change is refused.
        Assert.Throws<InvalidOperationException>(() => db.Aendern(v, b => b.GelbAb = 1));
        Assert.Throws<InvalidOperationException>(() => db.Buchen(v + 1, 0, 0, true, "", "", ""));
        // A file opened elsewhere with FileShare.None makes the change fail with IOException.
        using (new FileStream(db.Datei, FileMode.Open, FileAccess.Read, FileShare.None)) Assert.Throws<IOException>(() => db.Aendern(v + 1, b => { }));
        // Version, name and GelbAb are unchanged, so none of the refused calls stored anything.
        Bestand stand = db.Laden(); Assert.Equal(new object[] { v + 1, "Flur", 7 }, new object[] { stand.Version, stand.Kaesten[0].Name, stand.GelbAb });
        Assert.Null(Speicher.Beleg(stand.Kaesten[0].Schluessel[1].Historie[0]));
    }

    [Fact] public void TabletVerweigertAbgelaufenenQrCodeUndBelegtenPort() {
        using (var paar = new Kopplung(IPAddress.Loopback)) {
            // Setting the private ablauf field to now makes the QR code expire at once.
            typeof(Kopplung).GetField("ablauf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(paar, DateTime.UtcNow);
            Assert.Contains("abgelaufen", paar.Status); Assert.Throws<InvalidOperationException>(() => Tablet.Koppeln(paar.QR, null));
        }
        // A second service on the same loopback address cannot bind its port.
        using (new TabletDienst(IPAddress.Loopback, "k", new byte[0], pdf => "")) Assert.Throws<SocketException>(() => new TabletDienst(IPAddress.Loopback, "k", new byte[0], pdf => ""));
    }

    [Fact] public void BerichtFolgtDerSortierungDerAusleihliste() {
        // The change is written at version 2 and adds a second loan, so the list has two rows to
        // sort.
        string ordner = Beispiel(); new Speicher(ordner).Aendern(2, b => { var k = b.Kaesten[0]; k.Schluessel[0].Buchen(k, "Zora", "02.01.2026", ""); });
        var app = Starten(ordner); Rufen(app, "Ansicht", true); string ziel = NeuerOrdner();
        // The list is sorted by person, and the PDF must list the rows in that same order.
        var grid = Alles(app).OfType<System.Windows.Forms.DataGridView>().Single(); grid.Sort(grid.Columns["Person"], System.ComponentModel.ListSortDirection.Ascending);
        Antworten(() => Klicken(app, "PDF speichern"), f => Datei(f, Path.Combine(ziel, "liste.pdf")), f => f.DialogResult = System.Windows.Forms.DialogResult.OK);
        Assert.Matches("(?s)Müller.*Zora", Protokolle.Text(Path.Combine(ziel, "liste.pdf"))); app.Close();
    }
}
