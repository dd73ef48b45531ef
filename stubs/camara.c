/* Stand-in for the virtual camera driver and the video program that opens it: creates the
   channel, asks for COUNT frames and writes each one to FILE as a PPM.
   Uso: camara FILE [COUNT [CAPACITY]] */
#include <fcntl.h>
#include <semaphore.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <unistd.h>

void *OpenMutexA(unsigned, int, const char *);
void *CreateEventA(void *, int, int, const char *);
void *OpenFileMappingA(unsigned, int, const char *);
void *MapViewOfFile(void *, unsigned, unsigned, unsigned, size_t);
unsigned WaitForSingleObject(void *, unsigned);
int ReleaseMutex(void *);
int SetEvent(void *);

/* Quita los nombres, como una cámara cerrada. */
static void Quitar(void)
{
    sem_unlink("/UnityCapture_Mutx");
    sem_unlink("/UnityCapture_Sent");
    shm_unlink("/UnityCapture_Data");
}

static void Salir(int s) { Quitar(); _exit(0); }

int main(int argc, char **argv)
{
    if (argc < 2) { fprintf(stderr, "uso: camara FILE [COUNT [CAPACITY]]\n"); return 2; }
    int veces = argc > 2 ? atoi(argv[2]) : 100;
    int cap = argc > 3 ? atoi(argv[3]) : 3840 * 2160 * 4;
    Quitar();
    sem_unlink("/UnityCapture_Want");
    signal(SIGINT, Salir);
    signal(SIGTERM, Salir);
    /* aquí mutex y evento son el mismo semáforo: el mutex nace libre */
    void *mutex = CreateEventA(NULL, 0, 1, "UnityCapture_Mutx");
    void *enviado = CreateEventA(NULL, 0, 0, "UnityCapture_Sent");
    void *quiere = CreateEventA(NULL, 0, 0, "UnityCapture_Want");
    int fd = shm_open("/UnityCapture_Data", O_RDWR | O_CREAT, 0666);
    if (!mutex || !enviado || !quiere || fd < 0 || ftruncate(fd, 32 + (off_t)cap) != 0) { perror("camara"); Salir(0); }
    close(fd);
    int *p = MapViewOfFile(OpenFileMappingA(0, 0, "UnityCapture_Data"), 0, 0, 0, 0);
    p[0] = cap;
    char tmp[4096];
    snprintf(tmp, sizeof tmp, "%s.tmp", argv[1]);
    for (int i = 0; i < veces; i++, usleep(100000))
    {
        SetEvent(quiere);
        if (WaitForSingleObject(enviado, 1000) != 0) { printf("none\n"); fflush(stdout); continue; }
        WaitForSingleObject(mutex, 1000);
        int w = p[1], h = p[2], paso = p[3];
        unsigned char *px = (unsigned char *)(p + 8);
        FILE *f = fopen(tmp, "wb");
        fprintf(f, "P6\n%d %d\n255\n", w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                unsigned char *b = px + ((long)y * paso + x) * 4;
                fputc(b[2], f); fputc(b[1], f); fputc(b[0], f);
            }
        fclose(f);
        rename(tmp, argv[1]); /* quien lee nunca ve medio frame */
        ReleaseMutex(mutex);
        printf("%d %d\n", w, h);
        fflush(stdout);
    }
    Salir(0);
}
