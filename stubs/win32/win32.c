/*
 * A stand-in for the Windows DLLs the two programs call (shell32, kernel32, advapi32, iphlpapi,
 * user32): the functions they import, under the names Windows exports, doing the same work with
 * what Linux (/proc) and X11 have. Built into one library, laid beside each program as
 * lib<dll name>.so, which is where Mono looks for "<dll name>.dll".
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>

typedef int BOOL;
typedef uint32_t DWORD;
#define TRUE 1
#define FALSE 0
#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

/* ---- iphlpapi: the IPv4 TCP table with each connection's owner ---- */

#define AF_INET_WINDOWS 2
#define TCP_TABLE_OWNER_PID_ALL 5

typedef struct { DWORD state, localAddr, localPort, remoteAddr, remotePort, owningPid; } TcpRow;

/* Linux's TCP states, 1 to 11, as MIB_TCP_STATE numbers them. */
static const DWORD tcp_states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 9, 2, 10 };

/* Gives each row the process that holds its socket, found by the socket inodes in /proc/PID/fd, in one walk. */
static void find_owners(TcpRow *rows, const unsigned long *inodes, DWORD count)
{
	char path[600], target[64];
	DIR *proc = opendir("/proc");
	struct dirent *process;
	while (proc && (process = readdir(proc))) {
		DIR *fds;
		struct dirent *fd;
		if (process->d_name[0] < '0' || process->d_name[0] > '9') continue;
		snprintf(path, sizeof path, "/proc/%s/fd", process->d_name);
		if (!(fds = opendir(path))) continue;
		while ((fd = readdir(fds))) {
			unsigned long inode;
			ssize_t length;
			DWORD index;
			snprintf(path, sizeof path, "/proc/%s/fd/%s", process->d_name, fd->d_name);
			length = readlink(path, target, sizeof target - 1);
			if (length < 0) continue;
			target[length] = 0;
			if (sscanf(target, "socket:[%lu]", &inode) != 1) continue;
			for (index = 0; index < count; index++)
				if (inodes[index] == inode && !rows[index].owningPid) rows[index].owningPid = (DWORD)atoi(process->d_name);
		}
		closedir(fds);
	}
	if (proc) closedir(proc);
}

DWORD GetExtendedTcpTable(void *table, DWORD *size, BOOL sorted, DWORD ipVersion, int tableClass, DWORD reserved)
{
	FILE *tcp;
	char line[512];
	TcpRow *rows = NULL;
	unsigned long *inodes = NULL;
	DWORD count = 0, needed;
	if (ipVersion != AF_INET_WINDOWS || tableClass != TCP_TABLE_OWNER_PID_ALL || !size) return ERROR_INVALID_PARAMETER;
	if (!(tcp = fopen("/proc/net/tcp", "r"))) return ERROR_INVALID_PARAMETER;
	while (fgets(line, sizeof line, tcp)) {
		unsigned local, localPort, remote, remotePort, state;
		unsigned long inode;
		if (sscanf(line, " %*d: %x:%x %x:%x %x %*s %*s %*s %*s %*s %lu",
				&local, &localPort, &remote, &remotePort, &state, &inode) != 6) continue;
		rows = realloc(rows, (count + 1) * sizeof *rows);
		inodes = realloc(inodes, (count + 1) * sizeof *inodes);
		/* /proc/net/tcp writes an address as the number its network-order bytes make here, and a port as a number. */
		rows[count].state = state < 12 ? tcp_states[state] : 0;
		rows[count].localAddr = local;
		rows[count].localPort = htons(localPort);
		rows[count].remoteAddr = remote;
		rows[count].remotePort = htons(remotePort);
		rows[count].owningPid = 0;
		inodes[count] = inode;
		count++;
	}
	fclose(tcp);
	needed = sizeof(DWORD) + count * sizeof(TcpRow);
	if (!table || *size < needed) {
		*size = needed;
		free(rows);
		free(inodes);
		return ERROR_INSUFFICIENT_BUFFER;
	}
	/* The owners are looked for only once the rows will be given. */
	find_owners(rows, inodes, count);
	free(inodes);
	memcpy(table, &count, sizeof count);
	if (count) memcpy((char *)table + sizeof count, rows, count * sizeof(TcpRow));
	free(rows);
	return NO_ERROR;
}

/* ---- kernel32 and advapi32: a process's owner as a SID ---- */

/* A process handle, and its token, carry the process id. */
void *OpenProcess(DWORD access, BOOL inherit, DWORD processId)
{
	char path[32];
	struct stat info;
	snprintf(path, sizeof path, "/proc/%u", processId);
	return processId && stat(path, &info) == 0 ? (void *)(uintptr_t)processId : NULL;
}

BOOL CloseHandle(void *handle)
{
	return handle != NULL;
}

BOOL OpenProcessToken(void *process, DWORD access, void **token)
{
	*token = process;
	return process != NULL;
}

/* TOKEN_USER: the SID's address and attributes, the SID S-1-22-1-<uid> after them. */
typedef struct { unsigned char revision, count, authority[6]; DWORD subAuthority[2]; } UnixUserSid;
typedef struct { void *sid; DWORD attributes; UnixUserSid user; } TokenUser;

#define TOKEN_USER_CLASS 1

BOOL GetTokenInformation(void *token, int informationClass, void *information, DWORD length, DWORD *returnedLength)
{
	char path[32];
	struct stat info;
	TokenUser *user = information;
	*returnedLength = sizeof(TokenUser);
	snprintf(path, sizeof path, "/proc/%u", (DWORD)(uintptr_t)token);
	if (informationClass != TOKEN_USER_CLASS || !information || length < sizeof(TokenUser) || stat(path, &info) != 0) return FALSE;
	memset(user, 0, sizeof *user);
	user->sid = &user->user;
	user->user.revision = 1;
	user->user.count = 2;
	user->user.authority[5] = 22;
	user->user.subAuthority[0] = 1;
	user->user.subAuthority[1] = info.st_uid;
	return TRUE;
}

/* The SID as text, S-revision-authority-subauthorities, in UTF-16 that LocalFree frees. */
BOOL ConvertSidToStringSidW(void *sid, uint16_t **text)
{
	unsigned char *bytes = sid;
	DWORD *subAuthority = (DWORD *)(bytes + 8);
	char written[200];
	uint64_t authority = 0;
	int length, index;
	for (index = 2; index < 8; index++) authority = authority << 8 | bytes[index];
	length = snprintf(written, sizeof written, "S-%u-%llu", bytes[0], (unsigned long long)authority);
	for (index = 0; index < bytes[1] && index < 15; index++)
		length += snprintf(written + length, sizeof written - length, "-%u", subAuthority[index]);
	*text = malloc((length + 1) * sizeof(uint16_t));
	for (index = 0; index <= length; index++) (*text)[index] = (unsigned char)written[index];
	return TRUE;
}

void *LocalFree(void *memory)
{
	free(memory);
	return NULL;
}

/* ---- shell32: an icon in the system tray ---- */

#define NIM_ADD 0
#define NIM_DELETE 2

/* An icon can be added where the display has a system tray: one that owns _NET_SYSTEM_TRAY_S<screen>. */
BOOL Shell_NotifyIconW(DWORD message, void *data)
{
	Display *display;
	char name[40];
	BOOL tray;
	if (message == NIM_DELETE) return TRUE;
	if (message != NIM_ADD || !(display = XOpenDisplay(NULL))) return FALSE;
	snprintf(name, sizeof name, "_NET_SYSTEM_TRAY_S%d", DefaultScreen(display));
	tray = XGetSelectionOwner(display, XInternAtom(display, name, False)) != None;
	XCloseDisplay(display);
	return tray;
}

/* ---- user32: a window in front ---- */

#define SW_HIDE 0
#define ICONIC_STATE 3

static int ignore_error(Display *display, XErrorEvent *error)
{
	return 0;
}

/* The window's top-level window (the child of the root it lies in), or None where it does not exist. */
static Window top_level(Display *display, Window window)
{
	Window root, parent, *children;
	unsigned count;
	while (XQueryTree(display, window, &root, &parent, &children, &count)) {
		if (children) XFree(children);
		if (parent == root) return window;
		window = parent;
	}
	return None;
}

/* Runs the action on the top-level window of the one Mono's handle names, with X errors ignored. */
static BOOL on_window(void *handle, BOOL (*action)(Display *, Window, int), int argument)
{
	Display *display = XOpenDisplay(NULL);
	int (*previous)(Display *, XErrorEvent *);
	Window window;
	BOOL result = FALSE;
	if (!display) return FALSE;
	previous = XSetErrorHandler(ignore_error);
	window = top_level(display, (Window)(uintptr_t)handle);
	if (window != None) result = action(display, window, argument);
	XSync(display, False);
	XSetErrorHandler(previous);
	XCloseDisplay(display);
	return result;
}

static BOOL is_iconic(Display *display, Window window, int unused)
{
	Atom wm_state = XInternAtom(display, "WM_STATE", False), type;
	int format;
	unsigned long count, after;
	unsigned char *state = NULL;
	BOOL iconic = FALSE;
	if (XGetWindowProperty(display, window, wm_state, 0, 1, False, wm_state, &type, &format, &count, &after, &state) == Success && state) {
		iconic = count == 1 && *(long *)state == ICONIC_STATE;
		XFree(state);
	}
	return iconic;
}

static BOOL show(Display *display, Window window, int command)
{
	XWindowAttributes attributes;
	BOOL was_visible = XGetWindowAttributes(display, window, &attributes) && attributes.map_state == IsViewable;
	if (command == SW_HIDE) XUnmapWindow(display, window);
	else XMapRaised(display, window);
	return was_visible;
}

static BOOL to_front(Display *display, Window window, int unused)
{
	XRaiseWindow(display, window);
	XSetInputFocus(display, window, RevertToParent, CurrentTime);
	return TRUE;
}

BOOL IsIconic(void *window)
{
	return on_window(window, is_iconic, 0);
}

BOOL ShowWindow(void *window, int command)
{
	return on_window(window, show, command);
}

BOOL SetForegroundWindow(void *window)
{
	return on_window(window, to_front, 0);
}
