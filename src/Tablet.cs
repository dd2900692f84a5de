using System;
using System.Drawing;
using System.Net;
class TabletQr { public static Bitmap Bild(string text) { return new Bitmap(10, 10); } }
class Kopplung : IDisposable {
    public string QR, Status = ""; public bool Gescannt, Bereit, Verbunden;
    public Kopplung(IPAddress adresse) { }
    public void ScanSpeichern(Action<string> speichern) { }
    public void Bestaetigen(string pin, Action<string> speichern) { }
    public void Dispose() { }
}
class TabletDienst : IDisposable {
    public string Meldung = "", Ablage;
    public TabletDienst(IPAddress adresse, string key, byte[] pdf, Func<byte[], string> ablegen) { }
    public void Dispose() { }
}
