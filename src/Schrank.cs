using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The plan of one cabinet: its surfaces side by side, back wall first, each with its hooks in
/// Spalten columns. Faktor is the scale in use; the measures below are at factor 1.
/// </summary>
class Schrank : Control {
    public float Faktor = 1;
    const int Rand = 10, Abstand = 16, Titel = 36, Breite = 132, Luecke = 8, Kopf = 30, Feld = 58, Zeile = 26;
    static readonly Font klein = new Font("Segoe UI", 9), fett = new Font("Segoe UI", 10, FontStyle.Bold), gross = new Font("Segoe UI", 12, FontStyle.Bold);
    static readonly StringFormat mitte = new StringFormat(StringFormatFlags.LineLimit) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter },
        rechts = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Far };
    static readonly Color linie = Color.FromArgb(190, 205, 216), drin = Color.FromArgb(207, 239, 229);
    readonly Kasten kasten; readonly Action<int, int> haken; readonly Action<Schluessel> buchen; readonly Bestand daten; readonly DateTime tag;
    /// <summary>
    /// Every hook is as high as the fullest hook of the cabinet needs: two key boxes per row.
    /// </summary>
    readonly int hoehe;
    /// <summary>
    /// Clickable areas in control coordinates, rebuilt by Skalieren. Key boxes come before the
    /// hook that holds them, and a click runs the first area that contains it.
    /// </summary>
    List<Tuple<Rectangle, Action>> ziele = new List<Tuple<Rectangle, Action>>();

    public Schrank(Kasten k, Action<int, int> haken, Action<Schluessel> buchen, Bestand daten, DateTime tag) {
        kasten = k; this.haken = haken; this.buchen = buchen; this.daten = daten; this.tag = tag;
        int reihen = k.Schluessel.GroupBy(s => s.Wand * 100000 + s.Platz).Select(h => (h.Count() + 1) / 2).DefaultIfEmpty(1).Max();
        hoehe = Kopf + Math.Max(1, reihen) * Zeile + 4;
        DoubleBuffered = true; Cursor = Cursors.Hand; Skalieren(0, 1);
    }

    /// <summary>
    /// zoom 0 fits the plan into breite, within 0.4 to 2; any other zoom is the factor itself.
    /// </summary>
    public void Skalieren(int breite, float zoom) {
        ziele.Clear(); Size n = Plan(null);
        Faktor = zoom != 0 ? zoom : Math.Max(.4f, Math.Min(2f, (float)breite / n.Width));
        ziele = ziele.Select(z => Tuple.Create(Rectangle.Round(new RectangleF(z.Item1.X * Faktor, z.Item1.Y * Faktor, z.Item1.Width * Faktor, z.Item1.Height * Faktor)), z.Item2)).ToList();
        Size = new Size((int)Math.Ceiling(n.Width * Faktor), (int)Math.Ceiling(n.Height * Faktor)); Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) { e.Graphics.ScaleTransform(Faktor, Faktor); Plan(e.Graphics); }

    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        Tuple<Rectangle, Action> ziel = ziele.FirstOrDefault(z => z.Item1.Contains(e.Location));
        if (ziel != null) ziel.Item2();
    }

    /// <summary>
    /// Walks the layout at factor 1: draws it on g, or with g null collects the clickable areas.
    /// Returns the size of the plan.
    /// </summary>
    Size Plan(Graphics g) {
        int x = Rand, unten = 0;
        for (int w = 0; w < kasten.Flaechen.Count; w++) {
            Flaeche f = kasten.Flaechen[w]; int spalten = Math.Max(1, f.Spalten), wand = w;
            // A surface without hooks keeps the width of one column for its title.
            var flaeche = new Rectangle(x, Rand, 2 * Rand + Math.Max(1, Math.Min(spalten, f.Haken)) * (Breite + Luecke) - Luecke,
                Titel + (f.Haken + spalten - 1) / spalten * (hoehe + Luecke) - Luecke + Rand);
            if (g != null) {
                g.FillRectangle(Brushes.White, flaeche); using (var stift = new Pen(linie)) g.DrawRectangle(stift, flaeche);
                using (var b = new SolidBrush(Fenster.Blau)) g.DrawString(Kasten.Titel(w), gross, b, x + Rand, Rand + 8);
            }
            for (int i = 0; i < f.Haken; i++) {
                int p = i + 1;
                var zelle = new Rectangle(x + Rand + i % spalten * (Breite + Luecke), Rand + Titel + i / spalten * (hoehe + Luecke), Breite, hoehe);
                List<Schluessel> dran = kasten.Schluessel.Where(s => s.Wand == wand && s.Platz == p).ToList();
                if (g != null) using (var b = new SolidBrush(Fenster.Blau)) using (var hell = new SolidBrush(Fenster.Hell)) using (var stift = new Pen(linie)) {
                    g.FillRectangle(hell, zelle); g.DrawRectangle(stift, zelle);
                    g.DrawString(p.ToString(), fett, b, zelle.X + 5, zelle.Y + 5);
                    g.DrawString(dran.Count + " / " + f.Limit(p), klein, b, new RectangleF(zelle.X, zelle.Y + 6, zelle.Width - 6, 20), rechts);
                }
                for (int k = 0; k < dran.Count; k++) {
                    Schluessel s = dran[k];
                    var feld = new Rectangle(zelle.X + 6 + k % 2 * (Feld + 4), zelle.Y + Kopf + k / 2 * Zeile, Feld, Zeile - 4);
                    if (g == null) { ziele.Add(Tuple.Create(feld, (Action)(() => buchen(s)))); continue; }
                    Warnung stand = daten.Farbe(s, tag);
                    using (var hinten = new SolidBrush(s.Unterwegs() ? Warnfarben.Hintergrund(stand) : drin)) g.FillRectangle(hinten, feld);
                    using (var schrift = new SolidBrush(s.Unterwegs() ? Warnfarben.Text(stand) : Fenster.Gruen)) g.DrawString(s.Nummer, fett, schrift, feld, mitte);
                }
                if (g == null) ziele.Add(Tuple.Create(zelle, (Action)(() => haken(wand, p))));
            }
            x = flaeche.Right + Abstand; unten = Math.Max(unten, flaeche.Bottom);
        }
        return new Size(Math.Max(1, x - Abstand + Rand), unten + Rand);
    }
}
