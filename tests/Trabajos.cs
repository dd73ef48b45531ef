/*
 * Runs end-to-end tests of vtcam against a stub camera process. Both are launched with
 * LD_LIBRARY_PATH pointing at the stubs folder, and each stdout line is queued for polling. Frames
 * reach the program on standard input. The camera stub prints the size of each frame it gets and
 * writes the image to one shared PPM file, which the tests read back. The program prints on and
 * off lines as a camera appears or goes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

// Cada prueba corre el programa como Unity y stubs/camara como la cámara. Los nombres del canal
// son fijos, así que todas van en esta clase y nunca a la vez.
public class Trabajos
{
    /// <summary>
    /// Process.Kill sends SIGKILL on Unix, so libc kill is imported to deliver other signals such
    /// as SIGTERM.
    /// </summary>
    [DllImport("libc")] private static extern int kill(int pid, int sig);

    /// <summary>
    /// Four levels above the test output directory; the stubs folder is resolved from here.
    /// </summary>
    private static readonly string raiz = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// One PPM path for every camera run, so the file holds whatever frame the camera wrote last.
    /// </summary>
    private static readonly string ppm = Path.Combine(Path.GetTempPath(), "vtcam.ppm");

    private static (Process, BlockingCollection<string>) Correr(string exe, string args, bool programa)
    {
        // Only the program gets a stdin pipe, since only it is fed frames.
        var i = new ProcessStartInfo(exe, args) { RedirectStandardInput = programa, RedirectStandardOutput = true };
        i.Environment["LD_LIBRARY_PATH"] = Path.Combine(raiz, "stubs");
        var p = new Process { StartInfo = i };
        var lineas = new BlockingCollection<string>();
        // Data is null when the stream closes; that event is dropped so the queue holds only real
        // lines.
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lineas.Add(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        return (p, lineas);
    }

    private static (Process, BlockingCollection<string>) Programa() =>
        Correr("dotnet", Path.Combine(AppContext.BaseDirectory, "vtcam.dll"), true);

    private static (Process, BlockingCollection<string>) Camara(string args = "") =>
        Correr(Path.Combine(raiz, "stubs/camara"), ppm + " " + args, false);

    // SIGTERM: la cámara quita sus nombres al salir.
    private static void Parar(Process p)
    {
        if (p == null) return;
        // The HasExited check avoids signalling an exited process; the wait is capped at two
        // seconds and its result is ignored.
        if (!p.HasExited) kill(p.Id, 15);
        p.WaitForExit(2000);
    }

    private static void Enviar(Process p, int w, int h, params byte[] px)
    {
        var s = p.StandardInput.BaseStream;
        // Width and height go as 4-byte ints in the machine's byte order, followed by 4 bytes per
        // pixel.
        s.Write(BitConverter.GetBytes(w));
        s.Write(BitConverter.GetBytes(h));
        s.Write(px);
        s.Flush();
    }

    // Lee líneas hasta la esperada y devuelve todas las vistas.
    private static List<string> Hasta(BlockingCollection<string> lineas, string texto, int ms = 5000)
    {
        var vistas = new List<string>();
        var fin = DateTime.UtcNow.AddMilliseconds(ms);
        // The remaining time is clamped at zero because TryTake rejects negative timeouts other
        // than -1; past the deadline a zero-wait attempt still takes a queued line.
        while (lineas.TryTake(out var s, Math.Max(0, (int)(fin - DateTime.UtcNow).TotalMilliseconds)))
        {
            vistas.Add(s);
            if (s == texto) return vistas;
        }
        // Assert.Fail throws; the return only satisfies the compiler.
        Assert.Fail($"no llegó '{texto}': {string.Join(" | ", vistas)}");
        return vistas;
    }

    private static byte[] Pixeles(string tam)
    {
        var b = File.ReadAllBytes(ppm);
        var cab = Encoding.ASCII.GetBytes($"P6\n{tam}\n255\n");
        // The header must match exactly, e.g. P6, then 64 36, then 255, each ending in a newline,
        // before the RGB bytes.
        Assert.Equal(cab, b[..cab.Length]);
        return b[cab.Length..];
    }

    [Fact]
    public void Relevo()
    {
        var (cam, lc) = Camara();
        var (prog, lp) = Programa();
        try
        {
            Hasta(lp, "on");
            Hasta(lc, "64 36");
            // Before any frame, the camera shows a 64x36 image of RGB 2,12,18.
            Assert.Equal(Enumerable.Repeat(new byte[] { 2, 12, 18 }, 64 * 36).SelectMany(x => x), Pixeles("64 36"));
            // fila de abajo: rojo opaco, negro transparente; arriba: verde a medias, azul opaco
            Enviar(prog, 2, 2, 255, 0, 0, 255, 0, 0, 0, 0, 0, 64, 0, 128, 0, 0, 255, 255);
            Hasta(lc, "2 2");
            // Rows come out flipped, top input row first, with alpha dropped; the transparent
            // pixel shows the 2,12,18 background.
            Assert.Equal(new byte[] { 0, 69, 8, 0, 0, 255, 255, 0, 0, 2, 12, 18 }, Pixeles("2 2"));
            // Twelve zero bytes for 3x1 confirm 4 bytes per pixel.
            Enviar(prog, 3, 1, new byte[12]);
            Hasta(lc, "3 1");
        }
        finally { prog.Kill(); Parar(cam); }
    }

    [Fact]
    public void FrameQueNoCabe()
    {
        var (cam, lc) = Camara("100 16");
        var (prog, _) = Programa();
        try
        {
            // The 16 bytes of a 2x2 frame are accepted; the 24 of a 3x2 frame are not, so the
            // camera prints none and never 3 2.
            Enviar(prog, 2, 2, new byte[16]);
            Hasta(lc, "2 2");
            Enviar(prog, 3, 2, new byte[24]);
            Assert.DoesNotContain("3 2", Hasta(lc, "none"));
        }
        finally { prog.Kill(); Parar(cam); }
    }

    [Fact]
    public void SigueALaCamara()
    {
        // Una cámara muerta por SIGKILL deja sus nombres; con COUNT 0 la cámara los quita y sale.
        Camara("0").Item1.WaitForExit();
        var (prog, lp) = Programa();
        Process cam = null;
        try
        {
            // With no camera the program must stay silent for 1.5 s; s becomes the failure message
            // if a line arrives.
            Assert.False(lp.TryTake(out var s, 1500), s);
            (cam, _) = Camara();
            Hasta(lp, "on");
            Parar(cam);
            var t = Stopwatch.StartNew();
            Hasta(lp, "off");
            // The off line must come 2 to 3.2 seconds after the camera stops, not at once.
            Assert.InRange(t.ElapsedMilliseconds, 2000, 3200);
            (cam, _) = Camara();
            Hasta(lp, "on", 3000);
        }
        finally { prog.Kill(); Parar(cam); }
    }

    [Fact]
    public void TerminaConSuEntrada()
    {
        var (a, _) = Programa();
        var (b, _) = Programa();
        try
        {
            a.StandardInput.Close();
            // Width 0, height 2 and no pixels must also end b with exit code 0.
            Enviar(b, 0, 2);
            Assert.True(a.WaitForExit(5000));
            Assert.Equal(0, a.ExitCode);
            Assert.True(b.WaitForExit(5000));
            Assert.Equal(0, b.ExitCode);
        }
        finally { a.Kill(); b.Kill(); }
    }
}
