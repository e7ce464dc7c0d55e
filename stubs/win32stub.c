/* Stand-in for the Windows device APIs (setupapi, cfgmgr32, kernel32, user32) that PFFileConversion
 * calls, so that it runs on Linux under Mono (PFFileConversion.dll.config maps the DLL names here).
 * It is not Windows: it answers from a text file describing one machine, named by the environment
 * variable PF_MACHINE (see sample.machine for the format), and read again when that names another
 * file. Handles are small integers; a failure answers as Windows does, with errno as last error. */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/statvfs.h>

typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
/* SP_DEVINFO_DATA (n = DevInst) and SP_DEVICE_INTERFACE_DATA (n = Flags) share one layout. */
typedef struct { DWORD cbSize; GUID guid; DWORD n; uintptr_t reserved; } SPDATA;

#define MAX 128
#define LEN 512
#define INVALID ((void *) (intptr_t) -1)
enum { SET = 1, FILE_, FIND, NOTIFY };

static struct { char id[LEN], parent[LEN], prop[12][LEN]; GUID cls; } dev[MAX];
static struct { int dev; GUID guid; char path[LEN]; int num[3]; } itf[MAX];
static struct { char name[LEN], nt[LEN], dir[LEN]; int num[3]; } vol[MAX];
static char letter[26][LEN], loaded[LEN];
static int ndev, nitf, nvol;
static struct { int kind, a; int *num; } handle[1024];

static int fail(int error) { errno = error; return 0; }

static void guid(const char *s, GUID *g)
{
	memset(g, 0, sizeof *g);
	sscanf(s, "{%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->d1, &g->d2, &g->d3,
		&g->d4[0], &g->d4[1], &g->d4[2], &g->d4[3], &g->d4[4], &g->d4[5], &g->d4[6], &g->d4[7]);
}

static int find_dev(const char *id)
{
	for (int d = 0; id && d < ndev; d++)
		if (!strcasecmp(dev[d].id, id)) return d;
	return -1;
}

static void numbers(char **f, int *num)
{
	for (int i = 0; i < 3; i++) num[i] = *f[0] ? atoi(f[i]) : -1;
}

/* Lines, fields split by '|': dev|id|parent|driver key|class|manufacturer|description,
 * if|id|class GUID|path[|type|number|partition], vol|name|NT name|folder[|type|number|partition],
 * letter|X|target (a volume name or a disk's path). */
static void load(void)
{
	const char *name = getenv("PF_MACHINE");
	if (!name || !strcmp(name, loaded)) return;
	snprintf(loaded, LEN, "%s", name);
	ndev = nitf = nvol = 0;
	memset(letter, 0, sizeof letter);
	FILE *in = fopen(name, "r");
	char line[4 * LEN];
	while (in && fgets(line, sizeof line, in)) {
		char *f[8], *s = line;
		int n = 0;
		line[strcspn(line, "\r\n")] = 0;
		while (n < 8 && (f[n] = strsep(&s, "|"))) n++;
		while (n < 8) f[n++] = "";
		if (!strcmp(f[0], "dev") && ndev < MAX) {
			snprintf(dev[ndev].id, LEN, "%s", f[1]);
			snprintf(dev[ndev].parent, LEN, "%s", f[2]);
			snprintf(dev[ndev].prop[9], LEN, "%s", f[3]);	/* SPDRP_DRIVER */
			snprintf(dev[ndev].prop[7], LEN, "%s", f[4]);	/* SPDRP_CLASS */
			snprintf(dev[ndev].prop[11], LEN, "%s", f[5]);	/* SPDRP_MFG */
			snprintf(dev[ndev].prop[0], LEN, "%s", f[6]);	/* SPDRP_DEVICEDESC */
			guid(f[3], &dev[ndev++].cls);			/* a driver key begins with its class GUID */
		} else if (!strcmp(f[0], "if") && nitf < MAX) {
			itf[nitf].dev = find_dev(f[1]);
			guid(f[2], &itf[nitf].guid);
			snprintf(itf[nitf].path, LEN, "%s", f[3]);
			numbers(f + 4, itf[nitf++].num);
		} else if (!strcmp(f[0], "vol") && nvol < MAX) {
			snprintf(vol[nvol].name, LEN, "%s", f[1]);
			snprintf(vol[nvol].nt, LEN, "%s", f[2]);
			snprintf(vol[nvol].dir, LEN, "%s", f[3]);
			numbers(f + 4, vol[nvol++].num);
		} else if (!strcmp(f[0], "letter") && isalpha((unsigned char) *f[1]))
			snprintf(letter[toupper((unsigned char) *f[1]) - 'A'], LEN, "%s", f[2]);
	}
	if (in) fclose(in);
}

static void *new_handle(int kind, int a, int *num)
{
	for (int h = 1; h < 1024; h++)
		if (!handle[h].kind) {
			handle[h].kind = kind, handle[h].a = a, handle[h].num = num;
			return (void *) (intptr_t) h;
		}
	errno = 4;	/* ERROR_TOO_MANY_OPEN_FILES */
	return INVALID;
}

static int of(void *h, int kind)
{
	intptr_t n = (intptr_t) h;
	return n > 0 && n < 1024 && handle[n].kind == kind ? (int) n : 0;
}

static int close_handle(void *h, int kind)
{
	int n = of(h, kind);
	if (!n) return fail(6);	/* ERROR_INVALID_HANDLE */
	handle[n].kind = 0;
	return 1;
}

/* Copies s into a buffer of size characters, as the string calls do. */
static int put(char *buf, DWORD size, const char *s, DWORD *required)
{
	DWORD n = strlen(s) + 1;
	if (required) *required = n;
	if (!buf || size < n) return fail(122);	/* ERROR_INSUFFICIENT_BUFFER */
	memcpy(buf, s, n);
	return 1;
}

/* Equal but for case and a trailing backslash. */
static int same(const char *a, const char *b)
{
	size_t n = strlen(a), m = strlen(b);
	if (n && a[n - 1] == '\\') n--;
	if (m && b[m - 1] == '\\') m--;
	return n == m && !strncasecmp(a, b, n);
}

/* "X:", "X:\" or "\\.\X:" as a drive index, -1 otherwise. */
static int drive(const char *p)
{
	if (!strncmp(p, "\\\\.\\", 4)) p += 4;
	return isalpha((unsigned char) p[0]) && p[1] == ':' && (!p[2] || !strcmp(p + 2, "\\"))
		? toupper((unsigned char) p[0]) - 'A' : -1;
}

/* The volume that a volume name or a disk's path leads to: on a disk, its first partition's. */
static int volume_of(const char *target)
{
	for (int v = 0; v < nvol; v++)
		if (same(vol[v].name, target)) return v;
	for (int i = 0; i < nitf; i++)
		if (itf[i].num[0] >= 0 && same(itf[i].path, target))
			for (int v = 0; v < nvol; v++)
				if (vol[v].num[0] == itf[i].num[0] && vol[v].num[1] == itf[i].num[1] && vol[v].num[2] > 0) return v;
	return -1;
}

static int volume_of_drive(const char *path)
{
	int d = drive(path);
	return d < 0 || !letter[d][0] ? -1 : volume_of(letter[d]);
}

static void fill(SPDATA *da, int d)
{
	da->guid = dev[d].cls, da->n = d + 1, da->reserved = 0;
}

static int devnode(DWORD inst) { return inst >= 1 && inst <= (DWORD) ndev ? (int) inst - 1 : -1; }

/* setupapi.dll */
void *SetupDiGetClassDevs(const GUID *g, const char *enumerator, void *parent, DWORD flags)
{
	load();
	return new_handle(SET, 0, NULL);
}

int SetupDiEnumDeviceInterfaces(void *h, void *da, const GUID *g, DWORD index, SPDATA *dia)
{
	int set = of(h, SET);
	if (!set) return fail(6);
	for (int i = 0; i < nitf; i++)
		if (!memcmp(&itf[i].guid, g, sizeof *g) && !index--) {
			dia->guid = *g, dia->n = 1, dia->reserved = i + 1;	/* SPINT_ACTIVE */
			return 1;
		}
	return fail(259);	/* ERROR_NO_MORE_ITEMS */
}

int SetupDiGetDeviceInterfaceDetail(void *h, SPDATA *dia, char *detail, DWORD size, DWORD *required, SPDATA *da)
{
	int i = (int) dia->reserved - 1;
	if (!of(h, SET) || i < 0 || i >= nitf) return fail(87);	/* ERROR_INVALID_PARAMETER */
	if (required) *required = 4 + strlen(itf[i].path) + 1;
	if (!detail || size < 4 || !put(detail + 4, size - 4, itf[i].path, NULL)) return fail(122);
	if (da && itf[i].dev >= 0) fill(da, itf[i].dev);
	return 1;
}

int SetupDiGetDeviceInstanceId(void *h, SPDATA *da, char *buf, DWORD size, DWORD *required)
{
	int d = devnode(da->n);
	return of(h, SET) && d >= 0 ? put(buf, size, dev[d].id, required) : fail(0xE000020B);
}

int SetupDiGetDeviceRegistryProperty(void *h, SPDATA *da, DWORD prop, DWORD *type, char *buf, DWORD size, DWORD *required)
{
	int d = devnode(da->n);
	if (!of(h, SET) || d < 0) return fail(0xE000020B);
	if (prop >= 12 || !dev[d].prop[prop][0]) return fail(13);	/* ERROR_INVALID_DATA */
	if (type) *type = 1;	/* REG_SZ */
	return put(buf, size, dev[d].prop[prop], required);
}

int SetupDiOpenDeviceInfo(void *h, const char *id, void *parent, DWORD flags, SPDATA *da)
{
	int d = find_dev(id);
	if (!of(h, SET) || d < 0) return fail(0xE000020B);
	fill(da, d);
	return 1;
}

int SetupDiDestroyDeviceInfoList(void *h) { return close_handle(h, SET); }

/* cfgmgr32.dll: CR_SUCCESS 0, CR_INVALID_DEVNODE 5, CR_NO_SUCH_DEVNODE 0x0D, CR_BUFFER_SMALL 0x1A */
int CM_Locate_DevNode(DWORD *inst, const char *id, DWORD flags)
{
	load();
	int d = find_dev(id);
	if (d < 0) return 0x0D;
	*inst = d + 1;
	return 0;
}

int CM_Get_Parent(DWORD *inst, DWORD of_inst, DWORD flags)
{
	int d = devnode(of_inst);
	if (d < 0) return 5;
	int p = find_dev(dev[d].parent);
	if (p < 0) return 0x0D;
	*inst = p + 1;
	return 0;
}

/* The first devnode after "after" whose parent is "parent". */
static int next_child(const char *parent, int after, DWORD *inst)
{
	for (int c = after + 1; c < ndev; c++)
		if (!strcasecmp(dev[c].parent, parent)) return *inst = c + 1, 0;
	return 0x0D;
}

int CM_Get_Child(DWORD *inst, DWORD of_inst, DWORD flags)
{
	int d = devnode(of_inst);
	return d < 0 ? 5 : next_child(dev[d].id, -1, inst);
}

int CM_Get_Sibling(DWORD *inst, DWORD of_inst, DWORD flags)
{
	int d = devnode(of_inst);
	return d < 0 ? 5 : next_child(dev[d].parent, d, inst);
}

int CM_Get_Device_ID(DWORD inst, char *buf, DWORD len, DWORD flags)
{
	int d = devnode(inst);
	if (d < 0) return 5;
	return put(buf, len, dev[d].id, NULL) ? 0 : 0x1A;
}

/* kernel32.dll */
void *CreateFile(const char *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *template)
{
	load();
	int *num = NULL, v = volume_of_drive(name);
	if (v >= 0) num = vol[v].num;
	for (int i = 0; i < nvol && !num; i++)
		if (same(vol[i].name, name)) num = vol[i].num;
	for (int i = 0; i < nitf && !num; i++)
		if (same(itf[i].path, name)) num = itf[i].num;
	if (!num) return errno = 2, INVALID;	/* ERROR_FILE_NOT_FOUND */
	return new_handle(FILE_, 0, num);
}

int DeviceIoControl(void *h, DWORD code, void *in, DWORD in_size, int *out, DWORD out_size, DWORD *returned, void *overlapped)
{
	int n = of(h, FILE_);
	if (!n) return fail(6);
	if (code != 0x2D1080 || handle[n].num[0] < 0) return fail(1);	/* ERROR_INVALID_FUNCTION */
	if (out_size < 12) return fail(122);
	memcpy(out, handle[n].num, 12);	/* STORAGE_DEVICE_NUMBER */
	*returned = 12;
	return 1;
}

int CloseHandle(void *h) { return close_handle(h, FILE_); }

void *FindFirstVolume(char *buf, DWORD len)
{
	load();
	if (!nvol) return errno = 18, INVALID;	/* ERROR_NO_MORE_FILES */
	if (!put(buf, len, vol[0].name, NULL)) return INVALID;
	return new_handle(FIND, 1, NULL);
}

int FindNextVolume(void *h, char *buf, DWORD len)
{
	int n = of(h, FIND);
	if (!n) return fail(6);
	if (handle[n].a >= nvol) return fail(18);
	return put(buf, len, vol[handle[n].a].name, NULL) && ++handle[n].a;
}

int FindVolumeClose(void *h) { return close_handle(h, FIND); }

/* A volume name without "\\?\" and trailing backslash, such as "Volume{...}", gives its NT device name. */
DWORD QueryDosDevice(const char *name, char *buf, DWORD max)
{
	load();
	for (int v = 0; v < nvol; v++)
		if (strlen(vol[v].name) > 4 && same(vol[v].name + 4, name) && max > 1 && put(buf, max - 1, vol[v].nt, NULL))
			return buf[strlen(buf) + 1] = 0, strlen(buf) + 2;
	return fail(2);
}

DWORD GetLogicalDrives(void)
{
	load();
	DWORD mask = 0;
	for (int d = 0; d < 26; d++)
		if (letter[d][0]) mask |= 1u << d;
	return mask;
}

/* Flag 2, DDD_REMOVE_DEFINITION, removes the letter's mapping if it leads to target (or any, for NULL). */
int DefineDosDevice(DWORD flags, const char *name, const char *target)
{
	load();
	int d = drive(name);
	if (d >= 0 && flags & 2 && letter[d][0] && (!target || same(letter[d], target))) return letter[d][0] = 0, 1;
	if (d < 0 || flags & 2 || !target || !*target) return fail(flags & 2 ? 2 : 87);
	snprintf(letter[d], LEN, "%s", target);
	return 1;
}

int DeleteVolumeMountPoint(const char *mount_point)
{
	load();
	int d = drive(mount_point);
	if (d < 0 || strncasecmp(letter[d], "\\\\?\\Volume", 10))
		return fail(4390);	/* ERROR_NOT_A_REPARSE_POINT: a letter that DefineDosDevice made is no mount point */
	letter[d][0] = 0;
	return 1;
}

/* The real free space of the folder that the drive's volume stands for. */
int GetDiskFreeSpaceEx(const char *path, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
	load();
	int v = volume_of_drive(path);
	struct statvfs s;
	if (v < 0 || statvfs(vol[v].dir, &s)) return fail(3);	/* ERROR_PATH_NOT_FOUND */
	if (available) *available = (uint64_t) s.f_bavail * s.f_frsize;
	if (total) *total = (uint64_t) s.f_blocks * s.f_frsize;
	if (free_bytes) *free_bytes = (uint64_t) s.f_bfree * s.f_frsize;
	return 1;
}

/* user32.dll: a window handle and a device-interface filter give a notification handle. */
void *RegisterDeviceNotification(void *window, DWORD *filter, DWORD flags)
{
	if (!window || !filter || filter[1] != 5) return errno = 87, NULL;
	void *h = new_handle(NOTIFY, 0, NULL);
	return h == INVALID ? NULL : h;
}

int UnregisterDeviceNotification(void *h) { return close_handle(h, NOTIFY); }
