/* Stand-in for Windows' kernel32: the named objects that src/vtcam.cs imports, on POSIX.
   The object named N is "/N"; mutexes and events are named semaphores, a mapping is shm. */
#include <errno.h>
#include <fcntl.h>
#include <semaphore.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct { sem_t *sem; int fd; } Objeto;
typedef struct Vista { void *p; size_t n; struct Vista *sig; } Vista;
static Vista *vistas;

static void *Nuevo(sem_t *sem, int fd)
{
    if (sem == SEM_FAILED && fd < 0) return NULL;
    Objeto *o = malloc(sizeof *o);
    o->sem = sem; o->fd = fd;
    return o;
}

static const char *Ruta(const char *nombre)
{
    static char r[256];
    snprintf(r, sizeof r, "/%s", nombre);
    return r;
}

void *OpenMutexA(unsigned acceso, int hereda, const char *nombre) { return Nuevo(sem_open(Ruta(nombre), 0), -1); }
void *OpenEventA(unsigned acceso, int hereda, const char *nombre) { return OpenMutexA(acceso, hereda, nombre); }

void *CreateEventA(void *sa, int manual, int inicial, const char *nombre)
{
    return Nuevo(sem_open(Ruta(nombre), O_CREAT, 0666, inicial ? 1 : 0), -1);
}

void *OpenFileMappingA(unsigned acceso, int hereda, const char *nombre)
{
    return Nuevo(SEM_FAILED, shm_open(Ruta(nombre), O_RDWR, 0));
}

void *MapViewOfFile(void *h, unsigned acceso, unsigned alto, unsigned bajo, size_t n)
{
    struct stat st;
    if (!n && fstat(((Objeto *)h)->fd, &st) == 0) n = st.st_size;
    void *p = mmap(NULL, n, PROT_READ | PROT_WRITE, MAP_SHARED, ((Objeto *)h)->fd, ((off_t)alto << 32) | bajo);
    if (p == MAP_FAILED) return NULL;
    Vista *v = malloc(sizeof *v);
    v->p = p; v->n = n; v->sig = vistas; vistas = v;
    return p;
}

int UnmapViewOfFile(void *p)
{
    for (Vista **v = &vistas; *v; v = &(*v)->sig)
        if ((*v)->p == p)
        {
            Vista *x = *v;
            *v = x->sig;
            munmap(p, x->n);
            free(x);
            return 1;
        }
    return 0;
}

unsigned WaitForSingleObject(void *h, unsigned ms)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_sec += ms / 1000;
    t.tv_nsec += (long)(ms % 1000) * 1000000;
    if (t.tv_nsec >= 1000000000) { t.tv_sec++; t.tv_nsec -= 1000000000; }
    int r;
    while ((r = sem_timedwait(((Objeto *)h)->sem, &t)) != 0 && errno == EINTR) ;
    return r == 0 ? 0 : 0x102;
}

/* Un mutex o evento nunca pasa de uno. */
int SetEvent(void *h)
{
    int v;
    sem_getvalue(((Objeto *)h)->sem, &v);
    return v < 1 ? sem_post(((Objeto *)h)->sem) == 0 : 1;
}

int ReleaseMutex(void *h) { return SetEvent(h); }

int CloseHandle(void *h)
{
    Objeto *o = h;
    if (o->fd < 0) sem_close(o->sem); else close(o->fd);
    free(o);
    return 1;
}
