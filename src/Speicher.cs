using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

/// <summary>
/// The database file Bestand.xml in a data folder that several PCs share, and the folders beside
/// it: Gruppen for locking plans, documents and group protocols, Kaesten for the protocols of keys
/// without a group.
/// </summary>
class Speicher {
    static readonly XmlSerializer format = new XmlSerializer(typeof(Bestand));
    const string Marke = "Unterschriebenes Protokoll abgelegt: ";
    readonly string ordner;
    public string Datei { get { return Path.Combine(ordner, "Bestand.xml"); } }

    public Speicher(string ordner) { this.ordner = Path.GetFullPath(ordner); }

    public Bestand Anlegen() {
        var b = new Bestand { Version = 1 };
        using (var datei = new FileStream(Datei, FileMode.CreateNew, FileAccess.Write, FileShare.None)) Schreiben(datei, b);
        return b;
    }

    public Bestand Laden() {
        using (var datei = new FileStream(Datei, FileMode.Open, FileAccess.Read, FileShare.Read)) return (Bestand)format.Deserialize(datei);
    }

    /// <summary>
    /// The file stays locked from reading to writing, so no other PC writes in between. A change
    /// against an older version than the stored one is refused.
    /// </summary>
    public Bestand Aendern(int version, Action<Bestand> aendern) {
        using (var datei = new FileStream(Datei, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
            var b = (Bestand)format.Deserialize(datei);
            if (b.Version != version) throw new InvalidOperationException("Die Daten wurden inzwischen auf einem anderen PC geändert. Bitte neu laden und die Änderung wiederholen.");
            aendern(b); b.Pruefen(); b.Version++;
            Schreiben(datei, b);
            return b;
        }
    }

    /// <summary>
    /// Books key si of cabinet ki, refused when the key is no longer in the state the user saw.
    /// </summary>
    public Bestand Buchen(int version, int ki, int si, bool rueckgabe, string person, string datum, string bis) {
        return Aendern(version, b => {
            Kasten k = b.Kaesten[ki]; Schluessel s = k.Schluessel[si];
            if (s.Unterwegs() != rueckgabe) throw new InvalidOperationException("Schlüssel " + s.Nummer + " wurde inzwischen anders gebucht. Bitte neu laden.");
            s.Buchen(k, person, datum, bis);
        });
    }

    /// <summary>
    /// The content is serialised first, so a failing serialiser leaves the file as it was.
    /// </summary>
    static void Schreiben(FileStream datei, Bestand b) {
        var puffer = new MemoryStream(); format.Serialize(puffer, b);
        datei.SetLength(0); datei.Write(puffer.GetBuffer(), 0, (int)puffer.Length); datei.Flush(true);
    }

    public string PlanOrdner(Gruppe g) { return Path.Combine(ordner, "Gruppen", g.Ordner); }
    public string PlanPfad(Gruppe g) { if (g.Plan == "") throw new FileNotFoundException("Für diese Gruppe ist kein Schliessplan hinterlegt."); return Path.Combine(PlanOrdner(g), g.Plan); }

    public void PlanKopieren(Gruppe g, string quelle) { g.Ablage(); g.Plan = Path.GetFileName(Kopieren(quelle, PlanOrdner(g))); }

    public void DokumenteKopieren(Gruppe g, IEnumerable<string> dateien) {
        foreach (string datei in dateien) { g.Ablage(); Kopieren(datei, Path.Combine(PlanOrdner(g), "Dokumente")); }
    }

    public string[] Dokumente(Gruppe g) {
        string pfad = Path.Combine(PlanOrdner(g), "Dokumente");
        return g.Ordner == "" || !Directory.Exists(pfad) ? new string[0] : Directory.GetFiles(pfad).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// The group's folder when gruppe is a group id, else a folder for the cabinet.
    /// </summary>
    public string Zielordner(string kasten, Schluessel s, string gruppe) {
        if (gruppe == "") return Path.Combine(ordner, "Kaesten", Sauber(kasten).Trim());
        var g = new Gruppe { Id = gruppe }; g.Ablage(); return PlanOrdner(g);
    }

    /// <summary>
    /// Stores a signed protocol in the target folder and notes it in the key's history. Returns the
    /// path relative to the data folder.
    /// </summary>
    public string Ablegen(string kasten, Schluessel s, string dateiname, byte[] pdf, string gruppe) {
        string ziel = Frei(Zielordner(kasten, s, gruppe), Path.GetFileNameWithoutExtension(dateiname) + " unterschrieben.pdf");
        File.WriteAllBytes(ziel, pdf);
        string relativ = ziel.Substring(ordner.Length).TrimStart(Path.DirectorySeparatorChar);
        Aendern(Laden().Version, b => {
            Kasten k = b.Kaesten.First(x => x.Name == kasten);
            k.Schluessel.First(x => x.Nummer == s.Nummer && x.Wand == s.Wand && x.Platz == s.Platz).Aenderung(k, Marke + relativ);
        });
        return relativ;
    }

    /// <summary>
    /// The receipt path named in a history line written by Ablegen, else null.
    /// </summary>
    public static string Beleg(string eintrag) { int i = eintrag.IndexOf(Marke, StringComparison.Ordinal); return i < 0 ? null : eintrag.Substring(i + Marke.Length).Trim(); }

    /// <summary>
    /// Copies into the folder, created if needed. A name already there gets a number, so earlier
    /// copies stay.
    /// </summary>
    static string Kopieren(string quelle, string ziel) { string pfad = Frei(ziel, Path.GetFileName(quelle)); File.Copy(quelle, pfad); return pfad; }

    /// <summary>
    /// The name with every character that a file name may not hold replaced by "_".
    /// </summary>
    public static string Sauber(string name) { return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)); }

    /// <summary>
    /// A path in the folder that does not exist yet: "Plan.pdf", then "Plan (2).pdf" and so on.
    /// </summary>
    public static string Frei(string ziel, string name) {
        Directory.CreateDirectory(ziel);
        string pfad = Path.Combine(ziel, name);
        for (int i = 2; File.Exists(pfad); i++) pfad = Path.Combine(ziel, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
        return pfad;
    }
}
