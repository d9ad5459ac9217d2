/*
 * Stands in for Windows' user32.dll: every function the plugin imports from it, answering as they
 * do for one visible, focused, not minimised game window of this process whose client area starts
 * at the screen origin.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>

/* The one window: a fixed non-zero handle. */
#define JANELA ((void *)0x10010)

typedef struct { int32_t x, y; } POINT;
typedef int (*WNDENUMPROC)(void *janela, intptr_t extra);

/* The client origin is 0,0, so the point stays as it is. */
int ClientToScreen(void *janela, POINT *ponto) { return janela == JANELA && ponto != 0; }

int IsIconic(void *janela) { return 0; }

int IsWindowVisible(void *janela) { return janela == JANELA; }

int SetForegroundWindow(void *janela) { return janela == JANELA; }

/* Answers whether the window was visible before: it always was. */
int ShowWindow(void *janela, int comando) { return janela == JANELA; }

void keybd_event(uint8_t tecla, uint8_t varredura, uint32_t opcoes, uintptr_t extra) { }

int AllowSetForegroundWindow(uint32_t processo) { return 1; }

/* Like the real one, answers 0 when the callback stopped the enumeration. */
int EnumWindows(WNDENUMPROC aoVer, intptr_t extra) { return aoVer(JANELA, extra) != 0; }

uint32_t GetWindowThreadProcessId(void *janela, uint32_t *processo)
{
    if (janela != JANELA) { if (processo) *processo = 0; return 0; }
    if (processo) *processo = (uint32_t)getpid();
    return (uint32_t)gettid();
}
