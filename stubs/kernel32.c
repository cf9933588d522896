/* Stand-in for Windows' kernel32.dll: the two calls the launcher makes on its script's
 * output pipes, on the file descriptor that Mono passes as the SafeFileHandle.
 * Built by stubs/setup to libkernel32.so and loaded with LD_PRELOAD. */
#include <errno.h>
#include <poll.h>
#include <stdint.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define ERROR_BROKEN_PIPE 109

int PeekNamedPipe(intptr_t pipe, void *buffer, uint32_t bufferSize, uint32_t *bytesRead,
                  uint32_t *totalBytesAvailable, uint32_t *bytesLeftThisMessage)
{
    int available = 0;
    struct pollfd ready = { (int)pipe, POLLIN, 0 };
    if (ioctl((int)pipe, FIONREAD, &available) != 0)
        return 0;
    if (available == 0 && poll(&ready, 1, 0) > 0 && (ready.revents & POLLHUP)) {
        errno = ERROR_BROKEN_PIPE;
        return 0;
    }
    *totalBytesAvailable = (uint32_t)available;
    return 1;
}

int ReadFile(intptr_t file, void *buffer, uint32_t bytesToRead, uint32_t *bytesRead,
             void *overlapped)
{
    ssize_t got = read((int)file, buffer, bytesToRead);
    *bytesRead = got > 0 ? (uint32_t)got : 0;
    return got >= 0;
}
