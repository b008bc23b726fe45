/* Stand-in for the two Windows console calls of kernel32.dll that Program.AttachToConsole makes.
 * Mono looks kernel32.dll up in its own process, so this library, preloaded into mono
 * (LD_PRELOAD), answers them there. The Windows console itself is the host and is not rebuilt. */
#include <fcntl.h>
#include <stdint.h>

/* -11 is STD_OUTPUT_HANDLE: its handle is non-zero while standard output is open, zero otherwise. */
intptr_t GetStdHandle(int std_handle)
{
    if (std_handle != -11 || fcntl(1, F_GETFD) == -1) return 0;
    return 1;
}

/* A process under Mono already shares its parent's console, so attaching always succeeds. */
int AttachConsole(int pid)
{
    (void)pid;
    return 1;
}
