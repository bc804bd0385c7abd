/*
 * Stand-in for the Windows API (kernel32, advapi32, user32) that SafeQWindows calls, so that it runs
 * under Mono on Linux. Mono finds kernel32 functions only in the process itself (LD_PRELOAD this
 * library) and user32 / advapi32 ones in libuser32.so / libadvapi32.so, links to this library.
 *
 * Named pipes are Unix domain sockets, /tmp/pipe_<name after the last backslash>. Message mode is
 * kept: each WriteFile is one message, sent as a 4-byte length and the bytes, and a message-mode
 * ReadFile that gets only part of a message fails with ERROR_MORE_DATA, the rest coming with the
 * next reads. Errors are left in errno as Win32 codes, where Marshal.GetLastWin32Error finds them.
 * Security descriptors are filled in as Windows does and enforce nothing. user32 and the working set
 * trim are plain stand-ins.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_BROKEN_PIPE 109
#define ERROR_MORE_DATA 234
#define ERROR_OPERATION_ABORTED 995
#define ERROR_INVALID_SECURITY_DESCR 1338
#define PIPE_READMODE_MESSAGE 2
#define SE_DACL_PRESENT 0x4
#define SE_DACL_DEFAULTED 0x8
#define INVALID_HANDLE_VALUE ((void *)-1)

/* The sockets that servers listen on, one for all instances of a pipe name. */
typedef struct listener {
	struct sockaddr_un address;
	int fd;
	int instances;
	struct listener *next;
} listener;

/* A pipe handle: a server instance (with its listener) or a client end. */
typedef struct pipe_handle {
	listener *server;
	int fd;
	int read_mode;
	uint32_t left; /* bytes of the current message not read yet */
} pipe_handle;

static pthread_mutex_t listeners_lock = PTHREAD_MUTEX_INITIALIZER;
static listener *listeners;

static void pipe_address(const char *name, struct sockaddr_un *address)
{
	const char *last = strrchr(name, '\\');
	memset(address, 0, sizeof *address);
	address->sun_family = AF_UNIX;
	snprintf(address->sun_path, sizeof address->sun_path, "/tmp/pipe_%s", last ? last + 1 : name);
}

static void *fail(int error)
{
	errno = error;
	return INVALID_HANDLE_VALUE;
}

static pipe_handle *new_handle(listener *server, int fd, int read_mode)
{
	pipe_handle *pipe = calloc(1, sizeof *pipe);
	pipe->server = server;
	pipe->fd = fd;
	pipe->read_mode = read_mode;
	return pipe;
}

void *CreateNamedPipe(const char *name, int openMode, int pipeMode, int maxInstances, int outBufferSize, int inBufferSize, int defaultTimeout, void *securityAttributes)
{
	struct sockaddr_un address;
	listener *server;
	pipe_address(name, &address);
	pthread_mutex_lock(&listeners_lock);
	for (server = listeners; server && strcmp(server->address.sun_path, address.sun_path); server = server->next)
		;
	if (!server) {
		int fd = socket(AF_UNIX, SOCK_STREAM, 0);
		unlink(address.sun_path);
		if (fd < 0 || bind(fd, (struct sockaddr *)&address, sizeof address) || listen(fd, maxInstances)) {
			if (fd >= 0) close(fd);
			pthread_mutex_unlock(&listeners_lock);
			return fail(ERROR_INVALID_HANDLE);
		}
		server = calloc(1, sizeof *server);
		server->address = address;
		server->fd = fd;
		server->next = listeners;
		listeners = server;
	}
	server->instances++;
	pthread_mutex_unlock(&listeners_lock);
	return new_handle(server, -1, pipeMode & PIPE_READMODE_MESSAGE);
}

/* Waits for a client; the overlapped event is never used, as the wait ends before the call returns. */
int ConnectNamedPipe(pipe_handle *pipe, void *overlapped)
{
	int fd = accept(pipe->server->fd, NULL, NULL);
	if (fd < 0) {
		errno = errno == EINTR ? ERROR_OPERATION_ABORTED : ERROR_BROKEN_PIPE;
		return 0;
	}
	pipe->fd = fd;
	return 1;
}

/* Opens the client end of a pipe in byte read mode, as Windows does. */
void *CreateFile(const char *name, unsigned access, unsigned shareMode, void *securityAttributes, unsigned disposition, unsigned flags, void *templateFile)
{
	struct sockaddr_un address;
	int fd = socket(AF_UNIX, SOCK_STREAM, 0);
	pipe_address(name, &address);
	if (fd < 0) return fail(ERROR_INVALID_HANDLE);
	if (connect(fd, (struct sockaddr *)&address, sizeof address)) {
		close(fd);
		return fail(ERROR_FILE_NOT_FOUND);
	}
	return new_handle(NULL, fd, 0);
}

int SetNamedPipeHandleState(pipe_handle *pipe, unsigned *mode, unsigned *maxCollectionCount, unsigned *collectDataTimeout)
{
	if (mode) pipe->read_mode = *mode & PIPE_READMODE_MESSAGE;
	return 1;
}

static int transfer(int fd, char *buffer, size_t count, int receiving)
{
	while (count > 0) {
		ssize_t done = receiving ? recv(fd, buffer, count, 0) : send(fd, buffer, count, MSG_NOSIGNAL);
		if (done < 0 && errno == EINTR) continue;
		if (done <= 0) return 0;
		buffer += done;
		count -= done;
	}
	return 1;
}

int ReadFile(pipe_handle *pipe, char *buffer, unsigned count, unsigned *read, void *overlapped)
{
	unsigned part;
	*read = 0;
	if (pipe->left == 0 && !transfer(pipe->fd, (char *)&pipe->left, sizeof pipe->left, 1)) {
		errno = ERROR_BROKEN_PIPE;
		return 0;
	}
	part = count < pipe->left ? count : pipe->left;
	if (!transfer(pipe->fd, buffer, part, 1)) {
		errno = ERROR_BROKEN_PIPE;
		return 0;
	}
	pipe->left -= part;
	*read = part;
	if (pipe->left > 0 && pipe->read_mode) {
		errno = ERROR_MORE_DATA;
		return 0;
	}
	return 1;
}

int WriteFile(pipe_handle *pipe, const char *buffer, unsigned count, unsigned *written, void *overlapped)
{
	*written = 0;
	if (!transfer(pipe->fd, (char *)&count, sizeof count, 0) || !transfer(pipe->fd, (char *)buffer, count, 0)) {
		errno = ERROR_BROKEN_PIPE;
		return 0;
	}
	*written = count;
	return 1;
}

int CloseHandle(pipe_handle *pipe)
{
	if (pipe == NULL || pipe == INVALID_HANDLE_VALUE) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (pipe->fd >= 0) close(pipe->fd);
	if (pipe->server) {
		pthread_mutex_lock(&listeners_lock);
		if (--pipe->server->instances == 0) {
			listener **link = &listeners;
			while (*link != pipe->server) link = &(*link)->next;
			*link = pipe->server->next;
			close(pipe->server->fd);
			unlink(pipe->server->address.sun_path);
			free(pipe->server);
		}
		pthread_mutex_unlock(&listeners_lock);
	}
	free(pipe);
	return 1;
}

/* The absolute security descriptor, as Windows lays it out. */
typedef struct security_descriptor {
	unsigned char revision;
	unsigned char sbz1;
	unsigned short control;
	void *owner;
	void *group;
	void *sacl;
	void *dacl;
} security_descriptor;

int InitializeSecurityDescriptor(security_descriptor *descriptor, unsigned revision)
{
	if (revision != 1) {
		errno = ERROR_INVALID_SECURITY_DESCR;
		return 0;
	}
	memset(descriptor, 0, sizeof *descriptor);
	descriptor->revision = 1;
	return 1;
}

int SetSecurityDescriptorDacl(security_descriptor *descriptor, int daclPresent, void *dacl, int daclDefaulted)
{
	if (descriptor->revision != 1) {
		errno = ERROR_INVALID_SECURITY_DESCR;
		return 0;
	}
	descriptor->control &= ~(SE_DACL_PRESENT | SE_DACL_DEFAULTED);
	if (daclPresent) descriptor->control |= SE_DACL_PRESENT | (daclDefaulted ? SE_DACL_DEFAULTED : 0);
	descriptor->dacl = daclPresent ? dacl : NULL;
	return 1;
}

/* The pseudo handle of the current process. */
void *GetCurrentProcess(void)
{
	return (void *)-1;
}

/* Linux trims no working set on request: a plain stand-in. */
int SetProcessWorkingSetSize(void *process, int minimumSize, int maximumSize)
{
	return process == (void *)-1;
}

/* user32: one process, one foreground window remembered, and no input to attach. Plain stand-ins. */
static void *foreground_window;

int SetForegroundWindow(void *window)
{
	foreground_window = window;
	return window != NULL;
}

void *GetForegroundWindow(void)
{
	return foreground_window;
}

int GetWindowThreadProcessId(void *window, int *processId)
{
	*processId = window ? getpid() : 0;
	return window ? getpid() : 0;
}

int AttachThreadInput(int attach, int attachTo, int doAttach)
{
	return attach != 0 && attachTo != 0;
}
