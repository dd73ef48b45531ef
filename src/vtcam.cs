/*
 * Feeds frames piped in on standard input into a shared-memory video channel that another process
 * creates. A background thread keeps only the newest frame under a lock. The main loop opens the
 * channel's named mutex, events and mapping, then waits for a frame request event. On each request
 * it converts the newest frame into the mapped buffer under the mutex and signals the sent event.
 * Changes in the channel's state are printed to standard output as "on" and "off", and after 2.5
 * seconds without requests the handles are closed and reopening is retried.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal static class VtCam
{
    // ---- winapi ----
    private const uint SYNCHRONIZE = 0x00100000;
    private const uint EVENT_MODIFY_STATE = 0x0002;
    private const uint FILE_MAP_WRITE = 0x0002;
    private const uint ESPERA_OK = 0;

    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern IntPtr OpenMutexA(uint acceso, bool hereda, string nombre);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern IntPtr CreateEventA(IntPtr sa, bool manual, bool inicial, string nombre);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern IntPtr OpenEventA(uint acceso, bool hereda, string nombre);
    [DllImport("kernel32", CharSet = CharSet.Ansi)]
    private static extern IntPtr OpenFileMappingA(uint acceso, bool hereda, string nombre);
    [DllImport("kernel32")]
    private static extern IntPtr MapViewOfFile(IntPtr h, uint acceso, uint alto, uint bajo, UIntPtr n);
    [DllImport("kernel32")]
    private static extern bool UnmapViewOfFile(IntPtr p);
    [DllImport("kernel32")]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32")]
    private static extern bool ReleaseMutex(IntPtr h);
    [DllImport("kernel32")]
    private static extern bool SetEvent(IntPtr h);
    [DllImport("kernel32")]
    private static extern bool CloseHandle(IntPtr h);

    // ---- recursos ----
    private static IntPtr hMutex, hQuiere, hEnviado, hMapa, pMem;

    // ---- último frame recibido por stdin
    private static readonly object llave = new object();
    /// <summary>
    /// Shared between the reader thread and Main only through llave; Leer allocates a fresh array
    /// for every frame, so an array reference taken under the lock is never overwritten afterwards.
    /// </summary>
    private static byte[] ultimo;
    private static int ancho, alto;
    private static bool nuevo;

    /// <summary>
    /// Unmaps the view before closing the mapping handle, and zeroes every field so the next Abrir
    /// reopens all objects from scratch.
    /// </summary>
    private static void Cerrar()
    {
        if (pMem != IntPtr.Zero) UnmapViewOfFile(pMem);
        foreach (var h in new[] { hMapa, hEnviado, hQuiere, hMutex })
            if (h != IntPtr.Zero) CloseHandle(h);
        pMem = hMapa = hEnviado = hQuiere = hMutex = IntPtr.Zero;
    }

    /// <summary>
    /// Returns true at once while a view is mapped; otherwise it opens only what is still missing,
    /// so handles obtained on a failed attempt are kept and reused on the next call. The mutex is
    /// opened first: if it does not exist, the other side is not running and nothing else is tried.
    /// </summary>
    private static bool Abrir()
    {
        if (pMem != IntPtr.Zero) return true;
        if (hMutex == IntPtr.Zero)
        {
            hMutex = OpenMutexA(SYNCHRONIZE, false, "UnityCapture_Mutx");
            if (hMutex == IntPtr.Zero) return false; // nadie usa el canal
        }
        WaitForSingleObject(hMutex, 500);
        try
        {
            if (hQuiere == IntPtr.Zero)
            {
                hQuiere = CreateEventA(IntPtr.Zero, false, false, "UnityCapture_Want");
                if (hQuiere == IntPtr.Zero) return false;
            }
            if (hEnviado == IntPtr.Zero)
            {
                hEnviado = OpenEventA(EVENT_MODIFY_STATE, false, "UnityCapture_Sent");
                if (hEnviado == IntPtr.Zero) return false;
            }
            if (hMapa == IntPtr.Zero)
            {
                hMapa = OpenFileMappingA(FILE_MAP_WRITE, false, "UnityCapture_Data");
                if (hMapa == IntPtr.Zero) return false;
            }
            // A size of zero maps the whole mapping, whose first int32 Escribir reads as the
            // buffer capacity.
            pMem = MapViewOfFile(hMapa, FILE_MAP_WRITE, 0, 0, UIntPtr.Zero);
            return pMem != IntPtr.Zero;
        }
        finally { ReleaseMutex(hMutex); }
    }

    // Entrada de Unity: cada frame llega [int32 ancho][int32 alto][RGBA bottom-up].
    // Si stdin se cierra o el frame no es válido, el proceso termina.
    private static void Leer()
    {
        var stdin = Console.OpenStandardInput();
        var cab = new byte[8];
        try
        {
            while (true)
            {
                if (!Llenar(stdin, cab, cab.Length)) break;
                int w = BitConverter.ToInt32(cab, 0), h = BitConverter.ToInt32(cab, 4);
                // Rejects sizes outside 1..3840 by 1..2160, which also keeps w*h*4 (at most
                // 33,177,600) within an int.
                if (w <= 0 || h <= 0 || w > 3840 || h > 2160) break;
                var raw = new byte[w * h * 4];
                if (!Llenar(stdin, raw, raw.Length)) break;
                lock (llave)
                {
                    ultimo = raw;
                    ancho = w;
                    alto = h;
                    nuevo = true;
                }
            }
        }
        catch { }
        // Unity cerró o el frame no cuadra: proceso muerto.
        Environment.Exit(0);
    }

    private static bool Llenar(System.IO.Stream e, byte[] b, int n)
    {
        int got = 0;
        while (got < n)
        {
            int k = e.Read(b, got, n - got);
            // Read returning 0 means end of stream, so a frame cut short counts as failure and
            // ends the reader.
            if (k <= 0) return false;
            got += k;
        }
        return true;
    }

    // Escribe pixeles RGBA bottom-up en el buffer compartido (BGRA top-down).
    private static unsafe void Escribir(byte[] src, int w, int h)
    {
        var p = (int*)pMem;
        uint cap = (uint)*p;
        // The size is computed as a long so it cannot overflow; for example, 1920x1080 needs
        // 8,294,400 bytes, and a larger frame is skipped without signalling.
        if ((long)w * h * 4 > cap) return; // no cabe en el buffer compartido
        if (WaitForSingleObject(hMutex, 200) != ESPERA_OK) return;
        try
        {
            // cabecera: capacidad, ancho, alto, stride (en pixeles), demás campos y espera
            p[1] = w;
            p[2] = h;
            p[3] = w;
            p[4] = 0;
            p[5] = 1;
            p[6] = 0;
            p[7] = 1500;
            // Pixel data starts after the eight int32 header fields, that is, at byte 32.
            var dst = (byte*)(pMem + 32);
            fixed (byte* s0 = src)
            {
                for (int y = 0; y < h; y++)
                {
                    // Rows are flipped: with h = 36, output row 0 comes from source row 35.
                    byte* s = s0 + (long)(h - 1 - y) * w * 4; // bottom-up de Unity
                    byte* d = dst + (long)y * w * 4;
                    // compone cada pixel sobre un fondo casi negro según el alfa que le falta
                    for (int x = 0; x < w; x++, s += 4, d += 4)
                    {
                        int t = 255 - s[3]; // alfa que le faltaba al pixel
                        // Channels swap from RGBA to BGRA. A fully transparent black pixel (t =
                        // 255) becomes B 18, G 12, R 2, and an opaque pixel (t = 0) keeps its
                        // colour unchanged.
                        d[0] = (byte)(s[2] + 18 * t / 255);
                        d[1] = (byte)(s[1] + 12 * t / 255);
                        d[2] = (byte)(s[0] + 2 * t / 255);
                        d[3] = 255;
                    }
                }
            }
        }
        finally { ReleaseMutex(hMutex); }
        // Signalled only after the mutex is released, so the receiver finds a complete frame.
        SetEvent(hEnviado);
    }

    private static void Main()
    {
        var hilo = new Thread(Leer) { IsBackground = true };
        hilo.Start();
        bool vivo = false;
        var ultimaPeticion = DateTime.MinValue;
        // A 64x36 all-zero buffer has zero alpha everywhere, so it is written as the flat
        // background colour.
        var negro = new byte[64 * 36 * 4];
        while (true)
        {
            // Retried once a second while the channel is absent; "off" is printed only when an
            // open channel is lost.
            if (!Abrir())
            {
                if (vivo)
                {
                    vivo = false;
                    Console.WriteLine("off");
                }
                Thread.Sleep(1000); // nadie usa el canal: que reintente
                continue;
            }
            if (!vivo)
            {
                vivo = true;
                // Resets the request clock so a freshly opened channel gets the full 2.5 s before
                // being dropped.
                ultimaPeticion = DateTime.UtcNow;
                Console.WriteLine("on");
                // primer frame al abrir el canal: el último recibido o negro.
                byte[] d0;
                int w0, h0;
                lock (llave) { d0 = ultimo; w0 = ancho; h0 = alto; }
                if (d0 != null)
                    Escribir(d0, w0, h0);
                else
                    Escribir(negro, 64, 36);
            }
            // esperar una petición de frame del receptor.
            if (WaitForSingleObject(hQuiere, 100) == ESPERA_OK)
            {
                // Every request rewrites the newest frame, even one already sent, since only the
                // latest copy is kept.
                ultimaPeticion = DateTime.UtcNow;
                byte[] d;
                int w, h;
                lock (llave) { d = ultimo; w = ancho; h = alto; nuevo = false; }
                if (d != null)
                    Escribir(d, w, h);
                else
                    Escribir(negro, 64, 36);
            }
            else if ((DateTime.UtcNow - ultimaPeticion).TotalMilliseconds > 2500)
            {
                // 2.5s sin peticiones: soltar el canal y reabrirlo
                // cuando lo vuelvan a pedir.
                vivo = false;
                Console.WriteLine("off");
                // Closing everything makes the next Abrir reopen all the handles after a
                // one-second pause.
                Cerrar();
                Thread.Sleep(1000);
            }
        }
    }
}
