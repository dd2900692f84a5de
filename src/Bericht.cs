using System;
using System.Collections.Generic;
using System.Windows.Forms;
class Bericht {
    public string Dateiname = "";
    public static Bericht Kastenliste(Bestand b, Kasten k, DateTime tag) { return new Bericht(); }
    public static Bericht Gruppenliste(Bestand b, Gruppe g, IEnumerable<Tuple<Kasten, Schluessel>> zeilen, string filter, DateTime tag) { return new Bericht(); }
    public static Bericht Ausleihen(Bestand b, IEnumerable<Tuple<Kasten, Schluessel>> zeilen, string filter, DateTime tag) { return new Bericht(); }
    public static Bericht Uebergabe(Kasten k, Schluessel s) { return new Bericht(); }
    public static Bericht Historie(string nummer, string ort, string[] kopf, IEnumerable<string> eintraege) { return new Bericht(); }
    public byte[] Inhalt() { return new byte[0]; }
    public void Export(Form owner, string ziel) { }
    public void Drucken(Form owner) { }
}
