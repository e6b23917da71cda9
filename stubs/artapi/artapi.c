/*
 * Stand-in for artapi.dll, the WECM radio network API (a native Windows library of the radio
 * device): the calls that the WECM plug-in's WECMAPI.cs imports, over connections, interfaces and accounts read
 * from a text file (ARTAPI_CONFIG, else artapi.conf in the current folder), one per line:
 *     connection|interface[,interface...]|user|password
 * As the real API does, each call answers at once with a code and later with window message 9113,
 * whose LParam points to an ART_API_MESSAGE (for ConnectionInfo followed by an
 * ART_API_CONNECTION_INFO). The messages are posted to the window given to eOpenApi through Mono's
 * own WinForms message queue, never sent, and lie below 2 GiB because the caller reads the pointer
 * as a 32-bit number.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <pthread.h>

/* The Mono embedding functions, exported by the mono executable that loads this library. */
typedef struct _MonoDomain MonoDomain;
typedef struct _MonoAssembly MonoAssembly;
typedef struct _MonoAssemblyName MonoAssemblyName;
typedef struct _MonoImage MonoImage;
typedef struct _MonoClass MonoClass;
typedef struct _MonoMethod MonoMethod;
typedef struct _MonoObject MonoObject;
extern MonoDomain *mono_get_root_domain(void);
extern void *mono_thread_attach(MonoDomain *domain);
extern MonoAssemblyName *mono_assembly_name_new(const char *name);
extern MonoAssembly *mono_assembly_loaded(MonoAssemblyName *name);
extern MonoImage *mono_assembly_get_image(MonoAssembly *assembly);
extern MonoClass *mono_class_from_name(MonoImage *image, const char *name_space, const char *name);
extern MonoMethod *mono_class_get_method_from_name(MonoClass *klass, const char *name, int param_count);
extern MonoObject *mono_runtime_invoke(MonoMethod *method, void *obj, void **params, MonoObject **exc);

enum { eMsg_ConnectionInfo = 262, eMsg_CloseInterface = 264, eMsg_Logon = 272, eMsg_Logoff = 273,
       eMsg_OpenInterface = 283, eMsg_SetActiveInterface = 293 };
enum { eOK = 0, eErrFailed = 2, eErrCoreNotStarted = 7, eErrNotSupported = 9, eErrInvalidConfiguration = 13,
       eErrNoActiveInterface = 16, eErrPassword = 18, eErrAccountUnknown = 23 };
enum { LOGGED_OFF = 0, LOGGED_ON = 2 };
#define WM_ART_API 9113

typedef struct { int32_t msgId, hInterface, rc, value1, value2, chDataLen; int32_t connectionStatus; } Message;

#define MAX_ENTRIES 16
#define MAX_INTERFACES 10
typedef struct { char connection[64], interfaces[256], user[64], password[64]; } Entry;

static Entry entries[MAX_ENTRIES];
static int entryCount = -1;
static char interfaceNames[MAX_INTERFACES][64];
static int interfaceOpen[MAX_INTERFACES];
static int activeInterface = 0, loggedOn = 0, opened = 0;
static intptr_t window = 0;
static Message *pool = NULL;
static int poolNext = 0;
#define POOL_SIZE 256
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void load(void)
{
	if (entryCount >= 0) return;
	entryCount = 0;
	const char *path = getenv("ARTAPI_CONFIG");
	FILE *file = fopen(path ? path : "artapi.conf", "r");
	if (!file) return;
	char line[512];
	while (entryCount < MAX_ENTRIES && fgets(line, sizeof line, file)) {
		line[strcspn(line, "\r\n")] = 0;
		Entry *e = &entries[entryCount];
		if (sscanf(line, "%63[^|]|%255[^|]|%63[^|]|%63s", e->connection, e->interfaces, e->user, e->password) == 4)
			entryCount++;
	}
	fclose(file);
}

/* BSTRs: UTF-16 with the byte length just before the characters; the text here is ASCII. */
static void fromBstr(const uint16_t *bstr, char *out, int size)
{
	int i = 0;
	if (bstr) for (; bstr[i] && i < size - 1; i++) out[i] = (char)bstr[i];
	out[i] = 0;
}

static void toBstr(const char *text, uint16_t *bstr, int size)
{
	int i = 0;
	for (; text[i] && i < size; i++) bstr[i] = (uint16_t)text[i];
	for (; i < size; i++) bstr[i] = 0;
}

static Entry *find(const char *connection)
{
	for (int i = 0; i < entryCount; i++)
		if (strcmp(entries[i].connection, connection) == 0) return &entries[i];
	return NULL;
}

/* Posts message 9113 for the window; the WinForms queue delivers it when the window pumps. */
static void post(int msgId, int hInterface, int rc, int connectionStatus)
{
	static MonoMethod *postMessage = NULL;
	if (!window) return;
	pthread_mutex_lock(&lock);
	if (!pool) {
		/* Below 2 GiB, as the caller reads the pointer with ToInt32. */
		for (uintptr_t at = 0x10000000; at < 0x70000000 && !pool; at += 0x1000000) {
			void *p = mmap((void *)at, POOL_SIZE * sizeof(Message), PROT_READ | PROT_WRITE,
				MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
			if (p != MAP_FAILED) pool = p;
		}
	}
	Message *m = &pool[poolNext];
	poolNext = (poolNext + 1) % POOL_SIZE;
	pthread_mutex_unlock(&lock);
	memset(m, 0, sizeof *m);
	m->msgId = msgId; m->hInterface = hInterface; m->rc = rc; m->connectionStatus = connectionStatus;

	mono_thread_attach(mono_get_root_domain());
	if (!postMessage) {
		MonoAssembly *forms = mono_assembly_loaded(mono_assembly_name_new("System.Windows.Forms"));
		MonoClass *xplat = mono_class_from_name(mono_assembly_get_image(forms), "System.Windows.Forms", "XplatUI");
		postMessage = mono_class_get_method_from_name(xplat, "PostMessage", 4);
	}
	intptr_t hwnd = window, wParam = 0, lParam = (intptr_t)m;
	int32_t msg = WM_ART_API;
	void *args[4] = { &hwnd, &msg, &wParam, &lParam };
	mono_runtime_invoke(postMessage, NULL, args, NULL);
}

int eOpenApi(intptr_t hwnd, int *version)
{
	load();
	window = hwnd;
	opened = 1;
	if (version) *version = 1;
	return eOK;
}

int eCloseApi(void)
{
	opened = 0;
	window = 0;
	return eOK;
}

int eGetConnectionInfo(void)
{
	if (!opened) return eErrCoreNotStarted;
	post(eMsg_ConnectionInfo, activeInterface, eOK, loggedOn ? LOGGED_ON : LOGGED_OFF);
	return eOK;
}

int eGetConnectionNames(uint16_t *buffer, int size)
{
	char names[1024] = "";
	if (!opened) return eErrCoreNotStarted;
	for (int i = 0; i < entryCount; i++) {
		if (i) strncat(names, ",", sizeof names - strlen(names) - 1);
		strncat(names, entries[i].connection, sizeof names - strlen(names) - 1);
	}
	toBstr(names, buffer, size);
	return eOK;
}

int eGetInterfaceNames(uint16_t *connection, uint16_t *buffer, int size)
{
	char name[64];
	fromBstr(connection, name, sizeof name);
	Entry *e = find(name);
	if (!e) return eErrInvalidConfiguration;
	toBstr(e->interfaces, buffer, size);
	return eOK;
}

int eOpenInterface(uint16_t *interfaceName, const char *destinationOverride, int *hInterface)
{
	char name[64];
	fromBstr(interfaceName, name, sizeof name);
	int free = -1;
	for (int i = 0; i < MAX_INTERFACES; i++) {
		if (interfaceOpen[i] && strcmp(interfaceNames[i], name) == 0) { free = i; break; }
		if (!interfaceOpen[i] && free < 0) free = i;
	}
	if (free < 0) return eErrFailed;
	strcpy(interfaceNames[free], name);
	interfaceOpen[free] = 1;
	*hInterface = free + 1;
	post(eMsg_OpenInterface, free + 1, eOK, 0);
	return eOK;
}

int eSetActiveInterface(int hInterface)
{
	if (hInterface < 1 || hInterface > MAX_INTERFACES || !interfaceOpen[hInterface - 1]) return eErrNoActiveInterface;
	activeInterface = hInterface;
	post(eMsg_SetActiveInterface, hInterface, eOK, 0);
	return eOK;
}

int eLogon(uint16_t *connection, uint16_t *user, uint16_t *password, uint16_t *organizationUnit)
{
	char c[64], u[64], p[64];
	fromBstr(connection, c, sizeof c); fromBstr(user, u, sizeof u); fromBstr(password, p, sizeof p);
	Entry *e = find(c);
	int rc = !activeInterface ? eErrNoActiveInterface : !e ? eErrInvalidConfiguration
		: strcmp(e->user, u) ? eErrAccountUnknown : strcmp(e->password, p) ? eErrPassword : eOK;
	if (rc == eOK) loggedOn = 1;
	post(eMsg_Logon, activeInterface, rc, 0);
	return eOK;
}

int eLogoff(void)
{
	int rc = loggedOn ? eOK : eErrNoActiveInterface;
	loggedOn = 0;
	post(eMsg_Logoff, activeInterface, rc, 0);
	return eOK;
}

int eCloseInterface(int hInterface)
{
	if (hInterface < 1 || hInterface > MAX_INTERFACES || !interfaceOpen[hInterface - 1]) return eErrNoActiveInterface;
	interfaceOpen[hInterface - 1] = 0;
	if (activeInterface == hInterface) activeInterface = 0;
	post(eMsg_CloseInterface, hInterface, eOK, 0);
	return eOK;
}

int eGetAllInterfaceHandles(int *count, int *handles)
{
	int n = 0;
	for (int i = 0; i < MAX_INTERFACES && n < *count; i++)
		if (interfaceOpen[i]) handles[n++] = i + 1;
	*count = n;
	return eOK;
}

int eFreeEventMemory(void *message)
{
	return eOK;
}

int eGetProfileParam(void *section, void *key, void *value, int valueLength)
{
	return eErrNotSupported;
}
