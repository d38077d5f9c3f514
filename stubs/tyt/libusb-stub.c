/* Stand-in for libusb-1.0 (libusb-1.0.so.0 beside the program, where LibusbPort looks first):
 * instead of the USB bus it holds one TYT MD-UV390 or MD9600 (0483:DF11) and answers the DFU 1.1
 * requests that TytDfu sends, as the radio does. Only the functions LibusbPort imports exist.
 *
 * State in $RADIO_STUB_DIR (no radio when it is not set):
 *   tyt.bin        the radio's memory; a factory radio is made when it is missing. Layout:
 *                  0x000000 SPI flash, radio addresses 0..0x1FFFFF (codeplug regions 0..0x3FFFF
 *                  and 0x110000..0x19FFFF, language sector 0x40000, picture sector 0x100000);
 *                  0x200000 MCU flash, addresses 0x08000000..0x080FFFFF (firmware at 0x0800C000,
 *                  its version code at 0x0800C010: letter + 3 bytes, e.g. 'D' 21 90 74 =
 *                  D219.074, build date at 0x0800C014, 20 chars); 0x300000 calibration (512);
 *                  0x300200 encryption keys (20480); 0x305200 model (32, "MD-UV390"/"MD9600").
 *   tyt.model      model of a factory radio (default MD-UV390).
 *   tyt.unplugged  while it exists the radio is off the bus.
 *   tyt.boot       while it exists the radio is in DFU (bootloader) mode: only the firmware in
 *                  MCU flash can be erased/written (after 0x91 0x31), SPI flash is not reachable.
 *                  Leaving DFU (0x91 0x05) reboots into normal mode and deletes it.
 * Block 0 carries commands: 91 01 enter, 91 31 firmware mode, 91 05 leave (reboot), A2 <q> query
 * (answer by UPLOAD block 0: 01 model, 02 version, 03 build date, 05 calibration, 31 mode: the
 * firmware letter in normal mode, 'B' in DFU mode), 21 <addr32> set address, 41 <addr32> erase
 * (SPI: 64 KiB; MCU: 16/64/128 KiB sectors), DA 02 then 20 blocks of keys. Blocks >= 2 read or
 * write address + (block-2)*1024 (flash: writing only clears bits). A zero-length download ends a
 * write: the radio saves and reboots. A reboot takes the radio off the bus for a second.
 * Stand-in files for it: stubs/firmware/tyt/TYT-<L>219.074-rebild-v5.15-10W.bin (firmware:
 * "OutSecurityBin" header, one 4 KiB segment at 0x0800C000 carrying version <L>219.074 at +0x10),
 * stubs/firmware/tyt/MD-UV390-*-кодплаг.rdt and stubs/files/tyt{390,390lat,9600}.rdt (saved codeplugs: "DfuSe" at 0, model at 293,
 * radio 0x2000.. at 0x2225, radio 0x110000.. at 0x40235), stubs/files/tytkeys.bin (keys). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>

#define SPI 0x200000
#define MCU 0x100000
#define MCU_BASE 0x08000000u
#define CAL (SPI + MCU)
#define KEYS (CAL + 512)
#define MODEL (KEYS + 20480)
#define MEMSZ (MODEL + 32)
#define VER_AT 0x0800C010u

enum { IDLE = 2, DN_SYNC = 3, DN_BUSY = 4, DN_IDLE = 5, MAN_SYNC = 6, MANIFEST = 7, UP_IDLE = 9, ERROR = 10 };
enum { OK = 0, errTARGET = 1, errADDRESS = 8, errSTALLEDPKT = 15 };
#define NO_DEVICE (-4)
#define PIPE (-9)

static pthread_mutex_t mx = PTHREAD_MUTEX_INITIALIZER;
static unsigned char *mem;            /* memory of the radio while a handle is open */
static char memPath[4096];
static int opened, dirty;
static int gen;                       /* bumped when the radio leaves the bus: old handles die */
static long long goneUntil;           /* reboot: off the bus until then (ms) */
static int state = IDLE, status = OK, after = IDLE, busy, entered, fwmode, keysLeft, query;
static uint32_t addr;

typedef struct { int gen; } handle;
static int devices[2];                /* a root hub and the radio; list entries point here */

static long long now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

static int path(char *buf, const char *name)
{
    const char *dir = getenv("RADIO_STUB_DIR");
    if (!dir || !*dir) return 0;
    snprintf(buf, 4096, "%s/%s", dir, name);
    return 1;
}

static int exists(const char *name)
{
    char p[4096];
    return path(p, name) && access(p, F_OK) == 0;
}

/* on the bus: a state folder that exists, not unplugged, not in the middle of a reboot */
static int plugged(void) { char p[4096]; return path(p, ".") && access(p, F_OK) == 0 && !exists("tyt.unplugged") && now() >= goneUntil; }
static int boot(void) { return exists("tyt.boot"); }

static void save(void)
{
    FILE *f = fopen(memPath, "wb");
    if (f) { fwrite(mem, 1, MEMSZ, f); fclose(f); }
    dirty = 0;
}

/* Power-on state of the DFU interface. */
static void reset(void)
{
    state = IDLE; status = OK; after = IDLE; busy = entered = fwmode = keysLeft = query = 0; addr = 0;
}

/* The radio left the bus (unplugged or rebooting): open handles are dead from now on. */
static void gone(void) { gen++; reset(); }

static void reboot(void)
{
    char p[4096];
    if (dirty) save();
    if (path(p, "tyt.boot")) unlink(p);
    gone();
    goneUntil = now() + 1000;
}

static void factory(void)
{
    char p[4096], model[32] = "MD-UV390";
    FILE *f;
    memset(mem, 0xFF, MEMSZ);
    if (path(p, "tyt.model") && (f = fopen(p, "r")))
    {
        if (fscanf(f, "%31s", model) != 1) strcpy(model, "MD-UV390");
        fclose(f);
    }
    /* codeplug as shipped: settings and channels of the factory, Radio ID 1000001, name "TYT" */
    for (int a = 0x2000; a < 0x40000; a++) mem[a] = (unsigned char)(a * 7 >> 3);
    for (int a = 0x110000; a < 0x1A0000; a++) mem[a] = (unsigned char)(a >> 5);
    mem[0x2082] = 0x00;                                   /* no boot picture */
    mem[0x2084] = 0x41; mem[0x2085] = 0x42; mem[0x2086] = 0x0F;   /* 1000001 */
    memset(mem + 0x2054, 0, 20); memset(mem + 0x20B0, 0, 32);
    mem[0x2054] = mem[0x20B0] = 'T'; mem[0x2056] = mem[0x20B2] = 'Y'; mem[0x2058] = mem[0x20B4] = 'T';
    mem[0x40000 + 0x90A0] = 1;                            /* menu language: Chinese */
    /* firmware D019.006, built 2017-05-12 */
    for (int a = 0xC000; a < 0x60000; a++) mem[SPI + a] = (unsigned char)(a * 13 >> 4);
    memcpy(mem + SPI + (VER_AT - MCU_BASE), "D\x01\x90\x06" "2017-05-12 10:24:00\0", 24);
    for (int i = 0; i < 512; i++) mem[CAL + i] = (unsigned char)(i * 37 + 11);
    memset(mem + MODEL, 0, 32);
    memcpy(mem + MODEL, model, strlen(model));
    save();
}

static void load(void)
{
    FILE *f;
    path(memPath, "tyt.bin");
    mem = malloc(MEMSZ);
    if ((f = fopen(memPath, "rb")))
    {
        size_t n = fread(mem, 1, MEMSZ, f);
        fclose(f);
        if (n == MEMSZ) return;
    }
    factory();
}

/* Memory at a radio address, or NULL where this mode cannot reach it. */
static unsigned char *at(uint32_t a, uint32_t n, int write)
{
    if (boot())
        return write && fwmode && a >= MCU_BASE && a + n <= MCU_BASE + MCU ? mem + SPI + (a - MCU_BASE) : NULL;
    return a + n <= SPI ? mem + a : NULL;
}

static int fail(int st, int ret) { state = ERROR; status = st; return ret; }

static uint32_t cmd_addr(const unsigned char *d) { return d[1] | d[2] << 8 | d[3] << 16 | (uint32_t)d[4] << 24; }

static void erase(uint32_t a)
{
    uint32_t from, len;
    if (a < MCU_BASE) { from = a & ~0xFFFFu; len = 0x10000; }
    else if (a < MCU_BASE + 0x10000) { from = a & ~0x3FFFu; len = 0x4000; }
    else if (a < MCU_BASE + 0x20000) { from = MCU_BASE + 0x10000; len = 0x10000; }
    else { from = a - ((a - MCU_BASE - 0x20000) & 0x1FFFF); len = 0x20000; }
    unsigned char *p = at(from, len, 1);
    if (!p) { fail(errADDRESS, 0); return; }
    memset(p, 0xFF, len);
    dirty = 1;
    state = DN_SYNC; after = DN_IDLE; busy = 10;
}

/* What a query answers: its bytes in n. */
static const unsigned char *answer(int q, int *n)
{
    static unsigned char mode[4];
    const unsigned char *fw = mem + SPI + (VER_AT - MCU_BASE);
    switch (q)
    {
    case 0x01: *n = 32; return mem + MODEL;
    case 0x02: *n = 4; return fw;
    case 0x03: *n = 20; return fw + 4;
    case 0x05: *n = 512; return mem + CAL;
    case 0x31:
        memcpy(mode, boot() ? (const unsigned char *)"BOOT" : fw, 4);
        *n = 4; return mode;
    }
    return NULL;
}

static int dnload(int block, unsigned char *d, int len)
{
    if (state != IDLE && state != DN_IDLE) return fail(errSTALLEDPKT, PIPE);
    state = DN_SYNC; after = IDLE; busy = 0;
    if (len == 0) { state = MAN_SYNC; return 0; }
    if (block >= 2)
    {
        unsigned char *p = at(addr + (uint32_t)(block - 2) * 1024, len, 1);
        if (!p) return fail(errADDRESS, len);
        for (int i = 0; i < len; i++) p[i] &= d[i];
        dirty = 1; after = DN_IDLE;
        return len;
    }
    if (block != 0) return fail(errTARGET, len);
    if (keysLeft > 0 && len == 1024)
    {
        memcpy(mem + KEYS + (20 - keysLeft--) * 1024, d, 1024);
        dirty = 1;
        return len;
    }
    if (len == 2 && d[0] == 0x91 && d[1] == 0x01) entered = 1;
    else if (len == 2 && d[0] == 0x91 && d[1] == 0x31 && boot()) fwmode = 1;
    else if (len == 2 && d[0] == 0x91 && d[1] == 0x05) reboot();
    else if (len == 2 && d[0] == 0xA2 && entered && answer(d[1], &(int){0})) query = d[1];
    else if (len == 2 && d[0] == 0xDA && d[1] == 0x02 && entered) keysLeft = 20;
    else if (len == 5 && d[0] == 0x21) { addr = cmd_addr(d); after = DN_IDLE; }
    else if (len == 5 && d[0] == 0x41) erase(cmd_addr(d));
    else return fail(errTARGET, len);
    return len;
}

static int upload(int block, unsigned char *d, int len)
{
    if (state != IDLE && state != UP_IDLE) return fail(errSTALLEDPKT, PIPE);
    if (block == 0)
    {
        int n;
        const unsigned char *a = query ? answer(query, &n) : NULL;
        if (!a) return fail(errSTALLEDPKT, PIPE);
        memset(d, 0, len);
        memcpy(d, a, n < len ? n : len);
        query = 0; state = UP_IDLE;
        return len;
    }
    /* reading goes through the radio's firmware: SPI flash only, never in DFU mode */
    unsigned char *p = boot() ? NULL : at(addr + (uint32_t)(block - 2) * 1024, len, 0);
    if (block < 2 || !p) return fail(errADDRESS, PIPE);
    memcpy(d, p, len);
    state = UP_IDLE;
    return len;
}

static int getstatus(unsigned char *d)
{
    int poll = 0, st = state;
    if (state == DN_SYNC && busy) { st = state = DN_BUSY; poll = busy; busy = 0; }
    else if (state == DN_SYNC || state == DN_BUSY) st = state = after;
    else if (state == MAN_SYNC) { st = MANIFEST; poll = 10; }
    d[0] = status; d[1] = poll; d[2] = poll >> 8; d[3] = poll >> 16; d[4] = st; d[5] = 0;
    if (state == MAN_SYNC) reboot();     /* written: the radio saves and restarts */
    return 6;
}

int libusb_control_transfer(void *h, uint8_t type, uint8_t req, uint16_t value, uint16_t index,
                            unsigned char *data, uint16_t len, unsigned int timeout)
{
    int r = PIPE;
    (void)index; (void)timeout;
    pthread_mutex_lock(&mx);
    if (!plugged()) gone();
    if (((handle *)h)->gen != gen) r = NO_DEVICE;
    else if (type == 0x21 && req == 1) r = dnload(value, data, len);
    else if (type == 0xA1 && req == 2) r = upload(value, data, len);
    else if (type == 0xA1 && req == 3 && len >= 6) r = getstatus(data);
    else if (type == 0x21 && req == 4) { state = IDLE; status = OK; r = 0; }
    else if (type == 0x21 && req == 6) { if (state != ERROR) state = IDLE; r = 0; }
    else fail(errSTALLEDPKT, 0);
    pthread_mutex_unlock(&mx);
    return r;
}

int libusb_init(void **ctx) { *ctx = malloc(1); return 0; }
void libusb_exit(void *ctx) { free(ctx); }

void *libusb_open_device_with_vid_pid(void *ctx, uint16_t vid, uint16_t pid)
{
    handle *h = NULL;
    (void)ctx;
    pthread_mutex_lock(&mx);
    if (vid == 0x0483 && pid == 0xDF11 && plugged())
    {
        if (opened++ == 0) load();
        h = malloc(sizeof *h);
        h->gen = gen;
    }
    pthread_mutex_unlock(&mx);
    return h;
}

void libusb_close(void *h)
{
    pthread_mutex_lock(&mx);
    if (h && --opened == 0)
    {
        if (dirty) save();
        free(mem);
        mem = NULL;
    }
    free(h);
    pthread_mutex_unlock(&mx);
}

static int alive(void *h)
{
    pthread_mutex_lock(&mx);
    if (!plugged()) gone();
    int r = ((handle *)h)->gen == gen ? 0 : NO_DEVICE;
    pthread_mutex_unlock(&mx);
    return r;
}

int libusb_set_auto_detach_kernel_driver(void *h, int on) { (void)h; (void)on; return 0; }
int libusb_claim_interface(void *h, int iface) { return iface == 0 ? alive(h) : -5; }
int libusb_release_interface(void *h, int iface) { (void)iface; return alive(h); }
/* one DFU interface with a single alternate setting */
int libusb_set_interface_alt_setting(void *h, int iface, int alt) { return iface == 0 && alt == 0 ? alive(h) : -5; }

ssize_t libusb_get_device_list(void *ctx, void ***list)
{
    (void)ctx;
    pthread_mutex_lock(&mx);
    int n = plugged() ? 2 : 1;
    pthread_mutex_unlock(&mx);
    *list = calloc(n + 1, sizeof(void *));
    for (int i = 0; i < n; i++) (*list)[i] = &devices[i];
    return n;
}

void libusb_free_device_list(void **list, int unref) { (void)unref; free(list); }

int libusb_get_device_descriptor(void *dev, unsigned char *d)
{
    int radio = dev == &devices[1];
    static const unsigned char hub[18] = { 18, 1, 0, 2, 9, 0, 1, 64, 0x6B, 0x1D, 0x02, 0x00, 0, 1, 3, 2, 1, 1 };
    static const unsigned char dfu[18] = { 18, 1, 0, 2, 0, 0, 0, 64, 0x83, 0x04, 0x11, 0xDF, 0, 2, 1, 2, 3, 1 };
    memcpy(d, radio ? dfu : hub, 18);
    return 0;
}
