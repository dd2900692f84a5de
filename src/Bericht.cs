using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

/// <summary>
/// A report: title, header lines, one table with fixed column widths, signature lines. PDF and
/// printer walk the same lines with the same layout in points.
/// </summary>
class Bericht {
    public string Dateiname = "";
    // Art: 0 title, 1 text, 2 table head, 3 row, 4 signatures, 5 gap. Rot marks an overdue row.
    class Zeile { public int Art; public string[] Text; public bool Rot; }
    readonly List<Zeile> inhalt = new List<Zeile>();
    float[] spalten = { 1 };
    // Heights per kind, font sizes per style (0 title, 1 text, 2 head, 3 row and footer).
    static readonly float[] hoehe = { 30, 15, 18, 14, 70, 10 }, groesse = { 15, 10, 8.5f, 8.5f };
    const float Rand = 42;
    // The first face the PDF library finds; printing uses the same.
    static readonly string Schrift = new[] { "Arial", "DejaVu Sans" }.FirstOrDefault(f => new PdfSharpCore.Utils.FontResolver { NullIfFontNotFound = true }.ResolveTypeface(f, false, false) != null) ?? "Arial";
    // Tables of more than six columns go across the page.
    bool Quer => spalten.Length > 6;
    readonly string erstellt = "Erstellt " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + "   ·   " + Benutzer.Name;

    Bericht(string titel, string name, DateTime tag) {
        Neu(0, titel);
        Dateiname = Speicher.Sauber(name + " " + tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".pdf");
    }

    void Neu(int art, params string[] text) { inhalt.Add(new Zeile { Art = art, Text = text }); }
    void Text(string text) { foreach (string z in Umbruch(text, 95)) Neu(1, z); }
    void Tabelle(float[] breiten, params string[] kopf) { spalten = breiten; Neu(5); Neu(2, kopf); }
    void Reihe(bool rot, params string[] text) { Neu(3, text); inhalt.Last().Rot = rot; }
    // A label with a value that may wrap over several rows.
    void Feld(string name, string wert) { foreach (string z in Umbruch(wert, 70)) { Reihe(false, name, z); name = ""; } }

    public static Bericht Kastenliste(Bestand b, Kasten k, DateTime tag) {
        var r = new Bericht("Kastenliste · " + k.Name, "Kastenliste " + k.Name, tag);
        int aus = k.Schluessel.Count(s => s.Unterwegs());
        // Capacity as in the cabinet view: the per-hook limits of all surfaces.
        int frei = k.Flaechen.Sum(f => Enumerable.Range(1, f.Haken).Sum(p => f.Limit(p))) - k.Schluessel.Count;
        r.Text("Stand " + Ausgabe.Tag(tag) + "   ·   " + (k.Schluessel.Count - aus) + " im Kasten   ·   " + aus + " ausgegeben   ·   " + frei + " freie Plätze");
        r.Tabelle(new[] { .16f, .07f, .09f, .24f, .25f, .19f }, "Tür / Rückwand", "Haken", "Nummer", "Adresse", "Status", "Ausgegeben an");
        foreach (Schluessel s in k.Schluessel.OrderBy(x => x.Wand).ThenBy(x => x.Platz).ThenBy(x => x.Nummer))
            r.Reihe(s.Ueberfaellig(tag), Kasten.Titel(s.Wand), s.Platz.ToString(), s.Nummer, s.Adresse, Status(s, tag), s.Unterwegs() ? s.Person : "–");
        return r;
    }

    public static Bericht Gruppenliste(Bestand b, Gruppe g, IEnumerable<Tuple<Kasten, Schluessel>> zeilen, string filter, DateTime tag) {
        var r = Liste("Gruppe · " + g.Name, "Gruppenliste " + g.Name, zeilen.Count() + " Schlüssel", filter, tag);
        r.Tabelle(new[] { .10f, .14f, .12f, .07f, .19f, .16f, .22f }, "Nummer", "Kasten", "Tür / Rückwand", "Haken", "Status", "Ausgegeben an", "Adresse");
        foreach (var z in zeilen) { Schluessel s = z.Item2; r.Reihe(s.Ueberfaellig(tag), s.Nummer, z.Item1.Name, Kasten.Titel(s.Wand), s.Platz.ToString(), Status(s, tag), s.Unterwegs() ? s.Person : "–", s.Adresse); }
        return r;
    }

    public static Bericht Ausleihen(Bestand b, IEnumerable<Tuple<Kasten, Schluessel>> zeilen, string filter, DateTime tag) {
        var r = Liste("Ausgeliehene Schlüssel", "Ausgeliehene Schlüssel", zeilen.Count() + " Ausleihen", filter, tag);
        r.Tabelle(new[] { .09f, .15f, .17f, .06f, .13f, .12f, .12f, .16f }, "Nummer", "Empfänger", "Ausgeliehen seit", "Tage", "Rückgabe bis", "Kasten", "Haken", "Adresse");
        foreach (var z in zeilen) {
            Schluessel s = z.Item2; int? tage = Ausgabe.Tage(s.Seit, tag);
            r.Reihe(s.Ueberfaellig(tag), s.Nummer, s.Person, string.IsNullOrWhiteSpace(s.Seit) ? "Unbekannt" : s.Seit, tage == null ? "–" : tage.ToString(),
                s.Bis == "" ? "–" : s.Bis + (s.Ueberfaellig(tag) ? "  !" : ""), z.Item1.Name, Kasten.Titel(s.Wand) + " / " + s.Platz, s.Adresse);
        }
        return r;
    }

    static Bericht Liste(string titel, string name, string anzahl, string filter, DateTime tag) {
        var r = new Bericht(titel, name, tag);
        r.Text("Stand " + Ausgabe.Tag(tag) + "   ·   " + anzahl);
        if (!string.IsNullOrWhiteSpace(filter)) r.Text("Filter: «" + filter.Trim() + "»");
        return r;
    }

    static string Status(Schluessel s, DateTime tag) { return s.Unterwegs() ? (s.Ueberfaellig(tag) ? "Ausgeliehen · überfällig" : "Ausgeliehen") : "Im Kasten"; }

    /// <summary>
    /// Issue protocol while the key is out, else that of its last return, dated by the booking.
    /// </summary>
    public static Bericht Uebergabe(Kasten k, Schluessel s) {
        bool aus = s.Unterwegs(); string art = aus ? "Übergabeprotokoll" : "Rückgabeprotokoll";
        DateTime tag = Ausgabe.Zeitpunkt(aus ? s.Seit : s.ZurueckAm);
        var r = new Bericht(art, art + " Schlüssel " + s.Nummer, tag == DateTime.MinValue ? DateTime.Today : tag);
        r.spalten = new[] { .28f, .72f }; r.Neu(5);
        r.Feld("Schlüssel", s.Nummer); r.Feld("Kasten", k.Name); r.Feld("Platz", Kasten.Titel(s.Wand) + " · Haken " + s.Platz); r.Feld("Adresse", s.Adresse);
        if (s.Beschreibung.Trim() != "") r.Feld("Beschreibung", s.Beschreibung.Trim());
        if (aus) { r.Feld("Empfänger", s.Person); r.Feld("Ausgegeben seit", s.Seit); r.Feld("Rückgabe bis", s.Bis == "" ? "ohne Frist" : s.Bis); }
        else { r.Feld("Zurückgegeben am", s.ZurueckAm); r.Feld("Zurückgegeben von", s.ZurueckVon); }
        r.Neu(5); r.Neu(4, "Übergeben: " + (aus ? Benutzer.Name : s.ZurueckVon), "Empfangen: " + (aus ? s.Person : Benutzer.Name));
        return r;
    }

    /// <summary>
    /// A key's history, the cabinet's Verlauf (nummer "alle") or an archive (nummer is its title).
    /// </summary>
    public static Bericht Historie(string nummer, string ort, string[] kopf, IEnumerable<string> eintraege) {
        string name = nummer == "alle" ? "Verlauf " + ort : "Historie " + (nummer.StartsWith("Schlüssel") ? "" : "Schlüssel ") + nummer;
        var r = new Bericht(name, name, DateTime.Today);
        r.Text(ort);
        foreach (string z in kopf.Where(x => !string.IsNullOrWhiteSpace(x))) r.Text(z);
        r.Tabelle(new[] { 1f }, "Einträge");
        foreach (string e in eintraege) foreach (string z in Umbruch(e, 105)) r.Reihe(false, z);
        if (r.inhalt.Last().Art == 2) r.Reihe(false, "Noch keine Einträge.");
        return r;
    }

    // Breaks at line ends, then at a space before max characters; continued lines are indented.
    static IEnumerable<string> Umbruch(string text, int max) {
        foreach (string absatz in (text ?? "").Replace("\r", "").Split('\n'))
            for (string rest = absatz; ; ) {
                if (rest.Length <= max) { yield return rest; break; }
                int i = rest.LastIndexOf(' ', max); if (i < max / 2) i = max;
                yield return rest.Substring(0, i); rest = "    " + rest.Substring(i).TrimStart();
            }
    }

    /// <summary>
    /// Pages of the usable height. A table going on repeats its head; a head never ends a page.
    /// </summary>
    List<List<Zeile>> Seiten(float platz) {
        var s = new List<Zeile>(); var seiten = new List<List<Zeile>> { s }; float y = 0; Zeile kopf = null;
        foreach (Zeile z in inhalt) {
            if (z.Art == 2) kopf = z;
            if (y + hoehe[z.Art] + (z.Art == 2 ? hoehe[3] : 0) > platz && s.Count > 0) {
                seiten.Add(s = new List<Zeile>()); y = 0;
                if (z.Art == 3 && kopf != null) { s.Add(kopf); y = hoehe[2]; }
            }
            s.Add(z); y += hoehe[z.Art];
        }
        return seiten;
    }

    /// <summary>
    /// Draws page nr with the renderer's text (text, x, y, width, style, red) and line (x1, y, x2)
    /// routines, in points.
    /// </summary>
    void Seite(List<List<Zeile>> seiten, int nr, float breite, float hoch, Action<string, float, float, float, int, bool> text, Action<float, float, float> linie) {
        float y = Rand, w = breite - 2 * Rand;
        foreach (Zeile z in seiten[nr]) {
            if (z.Art == 2 || z.Art == 3) {
                float x = Rand;
                for (int i = 0; i < z.Text.Length; i++) { text(z.Text[i], x, y + 2, spalten[i] * w - 4, z.Art, z.Rot); x += spalten[i] * w; }
                if (z.Art == 2) linie(Rand, y + hoehe[2] - 1, Rand + w);
            }
            else if (z.Art == 4) for (int i = 0; i < 2; i++) { float x = Rand + i * w / 2; linie(x, y + 44, x + w / 2 - 30); text(z.Text[i], x, y + 48, w / 2 - 30, 1, false); }
            else if (z.Art < 2) text(z.Text[0], Rand, y, w, z.Art, false);
            y += hoehe[z.Art];
        }
        text(erstellt + "   ·   Seite " + (nr + 1) + " von " + seiten.Count, Rand, hoch - Rand, w, 3, false);
    }

    // Shortens a text with an ellipsis until it fits.
    static string Kuerzen(string t, float breite, Func<string, double> mass) { while (t.Length > 1 && mass(t) > breite) t = t.Substring(0, t.Length - 2).TrimEnd() + "…"; return t; }

    /// <summary>
    /// The PDF on A4. Unicode encoding keeps umlauts searchable.
    /// </summary>
    public byte[] Inhalt() {
        var pdf = new PdfDocument(); pdf.Info.Title = inhalt[0].Text[0];
        XFont[] schrift = groesse.Select((g, i) => new XFont(Schrift, g, i % 2 == 0 ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode))).ToArray();
        List<List<Zeile>> seiten = Seiten((Quer ? 595 : 842) - 114);
        for (int nr = 0; nr < seiten.Count; nr++) {
            PdfPage p = pdf.AddPage(); p.Size = PageSize.A4; if (Quer) p.Orientation = PageOrientation.Landscape;
            using (XGraphics g = XGraphics.FromPdfPage(p))
                Seite(seiten, nr, (float)p.Width.Point, (float)p.Height.Point,
                    (t, x, y, w, s, r) => g.DrawString(Kuerzen(t, w, z => g.MeasureString(z, schrift[s]).Width), schrift[s], r ? XBrushes.DarkRed : XBrushes.Black, x, y, XStringFormats.TopLeft),
                    (x1, y, x2) => g.DrawLine(XPens.Gray, x1, y, x2, y));
        }
        using (var m = new MemoryStream()) { pdf.Save(m, false); return m.ToArray(); }
    }

    /// <summary>
    /// Without a folder the user picks the file; in a folder no file is replaced.
    /// </summary>
    public void Export(Form owner, string ziel) {
        string pfad;
        if (ziel == null)
            using (var d = new SaveFileDialog { FileName = Dateiname, Filter = "PDF|*.pdf", DefaultExt = "pdf" }) { if (d.ShowDialog(owner) != DialogResult.OK) return; pfad = d.FileName; }
        else pfad = Speicher.Frei(ziel, Dateiname);
        File.WriteAllBytes(pfad, Inhalt());
        MessageBox.Show(owner, "Die PDF wurde gespeichert:\n" + pfad, "Schlüsselraum", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public void Drucken(Form owner) {
        using (var doc = new PrintDocument { DocumentName = inhalt[0].Text[0] })
        using (var d = new PrintDialog { Document = doc, UseEXDialog = true }) {
            if (d.ShowDialog(owner) != DialogResult.OK) return;
            Vorbereiten(doc); doc.Print();
        }
    }

    /// <summary>
    /// Lays pages out for the paper's size and orientation (Mono's PageBounds ignore landscape),
    /// from the paper's corner.
    /// </summary>
    void Vorbereiten(PrintDocument doc) {
        List<List<Zeile>> seiten = null; int nr = 0; doc.DefaultPageSettings.Landscape = Quer;
        doc.PrintPage += (o, e) => {
            PageSettings ps = e.PageSettings; float a = ps.PaperSize.Width * .72f, b = ps.PaperSize.Height * .72f, breite = ps.Landscape ? b : a, hoch = ps.Landscape ? a : b;
            if (seiten == null) seiten = Seiten(hoch - 114);
            // libgdiplus places text right only in points.
            Graphics g = e.Graphics; g.PageUnit = GraphicsUnit.Point; StringFormat typo = StringFormat.GenericTypographic;
            g.TranslateTransform(-ps.HardMarginX * .72f, -ps.HardMarginY * .72f);
            Font[] schrift = groesse.Select((s, i) => new Font(Schrift, s, i % 2 == 0 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point)).ToArray();
            Seite(seiten, nr, breite, hoch, (t, x, y, w, s, r) => g.DrawString(Kuerzen(t, w, z => g.MeasureString(z, schrift[s], PointF.Empty, typo).Width), schrift[s], r ? Brushes.DarkRed : Brushes.Black, x, y, typo),
                    (x1, y, x2) => g.DrawLine(Pens.Gray, x1, y, x2, y));
            foreach (Font f in schrift) f.Dispose();
            e.HasMorePages = ++nr < seiten.Count;
        };
    }
}
