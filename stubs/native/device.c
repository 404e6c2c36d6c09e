/* Stand-in for the Windows Mobile device DLLs coredll.dll, aygshell.dll, cellcore.dll and wininet.dll
   (mapped here by <dllmap> in JiveTalk.exe.config): the calls the program makes, answered as this
   machine would. Text is measured and drawn through libgdiplus, where an HDC is the GpGraphics
   itself and an HFONT the GpFont; idle is the X screen saver being on. */
#include <dlfcn.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/utsname.h>

typedef unsigned short WCHAR;
typedef struct { float X, Y, Width, Height; } RectF;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int cx, cy; } SIZE;
typedef struct { unsigned long window; int state, kind; unsigned long til_or_since, idle, mask; } XSSInfo;
typedef struct { unsigned cbSize, fMask; void *hwnd, *lpVerb; WCHAR *lpFile; } SHELLEXECUTEINFO;

int GdipGetDC(void *, void **);
int GdipReleaseDC(void *, void *);
int GdipCreateStringFormat(int, int, void **);
int GdipSetStringFormatTrimming(void *, int);
int GdipSetStringFormatFlags(void *, int);
int GdipDeleteStringFormat(void *);
int GdipMeasureString(void *, const WCHAR *, int, void *, const RectF *, void *, RectF *, int *, int *);
int GdipDrawString(void *, const WCHAR *, int, void *, const RectF *, void *, void *);
int GdipCreateSolidFill(unsigned, void **);
int GdipDeleteBrush(void *);
int GdipGetGenericFontFamilySansSerif(void **);
int GdipCreateFont(void *, float, int, int, void **);
void *g_checksum_new(int);
void g_checksum_update(void *, const void *, long);
void g_checksum_get_digest(void *, unsigned char *, unsigned long *);
void g_checksum_free(void *);
char *g_utf16_to_utf8(const WCHAR *, long, long *, long *, void **);
int g_spawn_async(const char *, char **, char **, int, void *, void *, int *, void **);
void g_free(void *);

enum { DT_WORDBREAK = 0x10, DT_CALCRECT = 0x400, DT_END_ELLIPSIS = 0x8000 };
enum { NOWRAP = 0x1000, LINELIMIT = 0x2000, TRAILING_SPACES = 0x800, ELLIPSIS = 3 };

/* What is selected into each HDC: font (the DC's own system font until one is selected), text colour. */
static struct { void *dc, *font; unsigned color; } dcs[16];
static unsigned ndcs;

static int dcstate(void *dc)
{
	static void *sysfont;
	int i;
	for (i = 0; i < 16; i++)
		if (dcs[i].dc == dc)
			return i;
	if (!sysfont)
	{
		void *family;
		GdipGetGenericFontFamilySansSerif(&family);
		GdipCreateFont(family, 9, 0, 3 /* points */, &sysfont);
	}
	i = ndcs++ % 16;
	dcs[i].dc = dc;
	dcs[i].font = sysfont;
	dcs[i].color = 0;
	return i;
}

/* Measures s in the DC's font within lay and, if draw, draws it in the DC's text colour. The HDC is
   the graphics marked busy by GetHdc: it is handed back to libgdiplus for the call. */
static RectF text(void *dc, const WCHAR *s, int n, RectF lay, int flags, int trim, int draw)
{
	int i = dcstate(dc), busy = GdipReleaseDC(dc, dc) == 0;
	unsigned c = dcs[i].color;
	void *format, *brush, *h;
	RectF box = {0, 0, 0, 0};
	GdipCreateStringFormat(flags | TRAILING_SPACES, 0, &format);
	GdipSetStringFormatTrimming(format, trim);
	GdipMeasureString(dc, s, n, dcs[i].font, &lay, format, &box, 0, 0);
	if (trim && lay.Width && box.Width > lay.Width)
		box.Width = lay.Width;
	if (draw)
	{
		if (trim) /* libgdiplus ellipsizes only a wrapping layout: make it one line high */
		{
			GdipSetStringFormatFlags(format, LINELIMIT | TRAILING_SPACES);
			lay.Height = box.Height * 1.5f;
		}
		GdipCreateSolidFill(0xff000000 | (c & 0xff) << 16 | (c & 0xff00) | (c >> 16 & 0xff), &brush);
		GdipDrawString(dc, s, n, dcs[i].font, &lay, format, brush);
		GdipDeleteBrush(brush);
	}
	GdipDeleteStringFormat(format);
	if (busy)
		GdipGetDC(dc, &h);
	return box;
}

void *SelectObject(void *dc, void *font)
{
	int i = dcstate(dc);
	void *old = dcs[i].font;
	dcs[i].font = font;
	return old;
}

unsigned SetTextColor(void *dc, unsigned color)
{
	int i = dcstate(dc);
	unsigned old = dcs[i].color;
	dcs[i].color = color;
	return old;
}

/* Under Mono an HFONT is the Font's own GpFont, which the Font frees. */
int DeleteObject(void *obj)
{
	return 1;
}

int GetTextExtentExPoint(void *dc, const WCHAR *s, int n, int max, int *fit, int *dx, SIZE *size)
{
	RectF none = {0, 0, 0, 0}, all = text(dc, s, n, none, NOWRAP, 0, 0);
	int lo = 0, hi = n, m;
	size->cx = (int)(all.Width + .99f);
	size->cy = (int)(all.Height + .99f);
	while (lo < hi)
	{
		m = (lo + hi + 1) / 2;
		if (text(dc, s, m, none, NOWRAP, 0, 0).Width <= max)
			lo = m;
		else
			hi = m - 1;
	}
	*fit = lo;
	return 1;
}

int DrawText(void *dc, const WCHAR *s, int n, RECT *r, unsigned format)
{
	int calc = format & DT_CALCRECT;
	RectF lay = {r->left, r->top, r->right - r->left, calc ? 0 : r->bottom - r->top}, box;
	if (lay.Width > 1e6f)
		lay.Width = 0; /* no limit */
	box = text(dc, s, n, lay, format & DT_WORDBREAK ? 0 : NOWRAP, format & DT_END_ELLIPSIS ? ELLIPSIS : 0, !calc);
	if (calc)
	{
		r->right = r->left + (int)(box.Width + .99f);
		r->bottom = r->top + (int)(box.Height + .99f);
	}
	return (int)(box.Height + .99f);
}

int AlphaBlend()
{
	return 1;
}

int GetDeviceCaps(void *dc, int index)
{
	return index == 88 || index == 90 ? 96 : 0; /* LOGPIXELSX, LOGPIXELSY */
}

/* SHA-1 of this machine's id and the application data, as the device hashes its own id. */
int GetDeviceUniqueID(const unsigned char *app, int cbApp, int version, unsigned char *out, unsigned *cbOut)
{
	unsigned char id[64];
	unsigned long len = 20;
	int fd = open("/etc/machine-id", O_RDONLY), n = fd < 0 ? 0 : read(fd, id, sizeof id);
	void *sha1 = g_checksum_new(1);
	if (fd >= 0)
		close(fd);
	g_checksum_update(sha1, id, n > 0 ? n : 0);
	g_checksum_update(sha1, app, cbApp);
	g_checksum_get_digest(sha1, out, &len);
	g_checksum_free(sha1);
	*cbOut = 20;
	return 0;
}

int SystemParametersInfo(unsigned action, unsigned size, char *buf, unsigned winIni)
{
	struct utsname u;
	uname(&u);
	if (action == 257) /* SPI_GETPLATFORMTYPE */
		snprintf(buf, size, "PocketPC");
	else if (action == 258) /* SPI_GETOEMINFO */
		snprintf(buf, size, "%s %s", u.sysname, u.machine);
	else
		return 0;
	return 1;
}

static void *x11(const char *name)
{
	static void *lib;
	if (!lib)
		lib = dlopen("libX11.so.6", RTLD_LAZY);
	return lib ? dlsym(lib, name) : 0;
}

/* The backlight is off while the X screen saver is on (the input has been quiet for its timeout). */
int GetSystemPowerState(char *name, unsigned size, unsigned *flags)
{
	static void *xss;
	int (*query)(void *, unsigned long, XSSInfo *);
	void *(*open)(const char *) = x11("XOpenDisplay"), *d = open ? open(0) : 0;
	XSSInfo info = {0};
	if (!xss)
		xss = dlopen("libXss.so.1", RTLD_LAZY);
	query = xss ? dlsym(xss, "XScreenSaverQueryInfo") : 0;
	if (d && query)
		query(d, ((unsigned long (*)(void *))x11("XDefaultRootWindow"))(d), &info);
	if (d)
		((int (*)(void *))x11("XCloseDisplay"))(d);
	*flags = info.state == 1 ? 0x01000000 : 0x02010000; /* USER_IDLE : ON | BACKLIGHT_ON */
	if (name)
		snprintf(name, size, info.state == 1 ? "useridle" : "on");
	return 0;
}

int SetSystemPowerState()
{
	return 0;
}

void SystemIdleTimerReset()
{
}

int PowerPolicyNotify()
{
	return 1;
}

/* SW_MINIMIZE iconifies the top-level X window holding the form's window. */
int ShowWindow(unsigned long w, int cmd)
{
	void *(*open)(const char *) = x11("XOpenDisplay"), *d = open ? open(0) : 0, *children;
	unsigned long root, parent;
	unsigned n;
	if (!d)
		return 0;
	if (cmd == 6 && ((int (*)(void *, unsigned long, unsigned long *, unsigned long *, void *, unsigned *))x11("XQueryTree"))(d, w, &root, &parent, &children, &n))
	{
		((int (*)(void *))x11("XFree"))(children);
		((int (*)(void *, unsigned long, int))x11("XIconifyWindow"))(d, parent, ((int (*)(void *))x11("XDefaultScreen"))(d));
	}
	((int (*)(void *))x11("XCloseDisplay"))(d);
	return 1;
}

/* Opens the file or URL with xdg-open, if this machine has it. */
int ShellExecuteEx(SHELLEXECUTEINFO *info)
{
	char *file = g_utf16_to_utf8(info->lpFile, -1, 0, 0, 0), *argv[] = {"xdg-open", file, 0};
	int ok = file && g_spawn_async(0, argv, 0, 4 /* G_SPAWN_SEARCH_PATH */, 0, 0, 0, 0);
	g_free(file);
	return ok;
}

void *LocalAlloc(int flags, int size)
{
	return calloc(1, size);
}

void *LocalFree(void *p)
{
	free(p);
	return 0;
}

int InternetGetConnectedState(unsigned *flags, unsigned reserved)
{
	*flags = 2; /* INTERNET_CONNECTION_LAN */
	return 1;
}

int ConnMgrMapURL()
{
	return 0;
}

int ConnMgrEstablishConnectionSync(void *info, void **connection, unsigned timeout, unsigned *status)
{
	*connection = 0;
	*status = 0x10; /* CONNMGR_STATUS_CONNECTED */
	return 0;
}

int tapiRequestMakeCall()
{
	return -2; /* TAPIERR_NOREQUESTRECIPIENT: no phone */
}

/* No sound device: a null handle, which the program does not play. */
int SndOpen(const char *file, void **sound)
{
	*sound = 0;
	return 0;
}

int VibrateGetDeviceCaps(int caps)
{
	return 0; /* no vibrator */
}

int NLedGetDeviceInfo(int id, unsigned *out)
{
	*out = 0; /* NLED_COUNT_INFO: no LEDs */
	return 1;
}
