/*
 * Stands in for Windows' kernel32.dll: GetCurrentProcess and ReadProcessMemory on this process.
 * The read goes through process_vm_readv, so unreadable memory answers false instead of crashing,
 * as the real call does.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/uio.h>
#include <unistd.h>

/* The pseudo-handle of the current process. */
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

int ReadProcessMemory(void *processo, const void *endereco, void *destino, size_t tamanho, size_t *lidos)
{
    struct iovec local = { destino, tamanho };
    struct iovec remoto = { (void *)endereco, tamanho };
    ssize_t n = processo == GetCurrentProcess() ? process_vm_readv(getpid(), &local, 1, &remoto, 1, 0) : -1;
    if (lidos) *lidos = n > 0 ? (size_t)n : 0;
    return n == (ssize_t)tamanho;
}
