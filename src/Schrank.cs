using System;
using System.Windows.Forms;
class Schrank : Control {
    public float Faktor = 1;
    public Schrank(Kasten k, Action<int, int> haken, Action<Schluessel> buchen, Bestand daten, DateTime tag) { }
    public void Skalieren(int breite, float zoom) { }
}
