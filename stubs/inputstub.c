/* Stand-in for the keyboard, the mouse and Windows' low-level hooks: the user32 and kernel32 calls of CursorRelay,
   built off Windows only and reached through the dllmap in stubs/app.config.
   It reads lines from the file or FIFO named by INPUT_STUB and delivers each to the installed hook as Windows would:
     key 0x49 down | key 0x49 up | key 0x0D down ext | move 15 -4 | button left|right|middle|x1|x2 down|up | wheel -120
   The hooks are called on its own reader thread, one at a time, and each event is printed on standard error with
   "passed" or "swallowed". The pointer moves, within the X screen, only when the hook passes the move on, and
   SetCursorPos sets it; both warp the X pointer. GetAsyncKeyState answers from the keys and buttons passed on. */
#include <X11/Xlib.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*Hook)(int code, intptr_t message, intptr_t data);
typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KeyboardData;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MouseData;

static Hook hooks[2]; /* WH_KEYBOARD_LL (13), WH_MOUSE_LL (14) */
static unsigned char held[256];
static int pointerX, pointerY, width = 1, height = 1;
static Display *display;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static int clamp(int value, int size) { return value < 0 ? 0 : value >= size ? size - 1 : value; }

static void place(int x, int y) {
  pthread_mutex_lock(&lock);
  pointerX = clamp(x, width); pointerY = clamp(y, height);
  if (display) {
    XWarpPointer(display, None, DefaultRootWindow(display), 0, 0, 0, 0, pointerX, pointerY);
    XSync(display, False);
  }
  pthread_mutex_unlock(&lock);
}

static int deliver(int kind, intptr_t message, void *data) {
  Hook hook = hooks[kind];
  return hook && hook(0, message, (intptr_t)data) != 0;
}

static int handle(const char *line) {
  static const char *names[] = { "left", "right", "middle", "x1", "x2" };
  static const int downs[] = { 0x201, 0x204, 0x207, 0x20B, 0x20B }, keys[] = { 1, 2, 4, 5, 6 };
  char word[8] = "", extra[4] = "";
  unsigned vk; int dx, dy, i;
  if (sscanf(line, "key %x %7s %3s", &vk, word, extra) >= 2) {
    int down = strcmp(word, "up") != 0, alt = held[0x12] || held[0xA4] || held[0xA5];
    KeyboardData data = { vk & 0xFF, 0, (down ? 0 : 0x80) | (strcmp(extra, "ext") == 0 ? 0x01 : 0), 0, 0 };
    if (deliver(0, (alt ? 0x104 : 0x100) + !down, &data)) return 1;
    held[vk & 0xFF] = down;
    return 0;
  }
  if (sscanf(line, "move %d %d", &dx, &dy) == 2) {
    MouseData data = { clamp(pointerX + dx, width), clamp(pointerY + dy, height), 0, 0, 0, 0 };
    if (deliver(1, 0x200, &data)) return 1;
    place(data.x, data.y);
    return 0;
  }
  if (sscanf(line, "wheel %d", &dy) == 1) {
    MouseData data = { pointerX, pointerY, (uint32_t)(dy & 0xFFFF) << 16, 0, 0, 0 };
    return deliver(1, 0x20A, &data);
  }
  if (sscanf(line, "button %7s %3s", word, extra) == 2)
    for (i = 0; i < 5; i++)
      if (strcmp(word, names[i]) == 0) {
        int down = strcmp(extra, "up") != 0;
        MouseData data = { pointerX, pointerY, i < 3 ? 0 : (uint32_t)(i - 2) << 16, 0, 0, 0 };
        if (deliver(1, downs[i] + !down, &data)) return 1;
        held[keys[i]] = down;
        return 0;
      }
  return -1;
}

static void *reader(void *unused) {
  const char *path = getenv("INPUT_STUB");
  FILE *input = path ? fopen(path, "r") : NULL;
  char line[256];
  size_t used = 0;
  if (!input) return NULL;
  for (;;) {
    if (!fgets(line + used, sizeof line - used, input)) { clearerr(input); usleep(20000); continue; }
    used = strlen(line);
    if (line[used - 1] != '\n' && used < sizeof line - 1) continue; /* the rest of the line is still being written */
    line[strcspn(line, "\r\n")] = 0;
    used = 0;
    int result = handle(line);
    fprintf(stderr, "%s %s\n", line, result < 0 ? "unknown" : result ? "swallowed" : "passed");
  }
}

static void start(void) {
  pthread_t thread;
  Window root, child;
  int x = 0, y = 0, unused;
  unsigned mask;
  display = XOpenDisplay(NULL);
  if (display) {
    width = DisplayWidth(display, DefaultScreen(display));
    height = DisplayHeight(display, DefaultScreen(display));
    XQueryPointer(display, DefaultRootWindow(display), &root, &child, &x, &y, &unused, &unused, &mask);
  }
  place(x, y);
  pthread_create(&thread, NULL, reader, NULL);
}

void *GetModuleHandle(const void *name) { return hooks; }
int SetProcessDPIAware(void) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t message, intptr_t data) { return 0; }
short GetAsyncKeyState(int key) { return held[key & 0xFF] ? (short)0x8000 : 0; }

void *SetWindowsHookEx(int kind, Hook callback, void *module, uint32_t thread) {
  if (kind != 13 && kind != 14) return NULL;
  hooks[kind - 13] = callback;
  pthread_once(&once, start);
  return (void *)(intptr_t)kind;
}

int UnhookWindowsHookEx(void *hook) {
  hooks[(intptr_t)hook - 13] = NULL;
  return 1;
}

int SetCursorPos(int x, int y) {
  pthread_once(&once, start);
  place(x, y);
  return 1;
}
