#!/usr/bin/env python3
# Stand-in for the Windows desktop's maximize on the run's own Xvfb, which has no window manager
# (started by stubs/run.sh): a window that asks to be maximized (_NET_WM_STATE MAXIMIZED_HORZ/VERT,
# what Mono sends for FormWindowState.Maximized) is moved to cover the screen and marked maximized.
# It manages nothing else: windows keep their own places and have no frames.
import ctypes

x = ctypes.CDLL("libX11.so.6")
x.XOpenDisplay.restype = ctypes.c_void_p
x.XDefaultRootWindow.restype = ctypes.c_ulong
x.XInternAtom.restype = ctypes.c_ulong
for f in ("XDefaultRootWindow", "XSelectInput", "XNextEvent", "XMoveResizeWindow", "XChangeProperty",
          "XDisplayWidth", "XDisplayHeight", "XFlush", "XInternAtom"):
    getattr(x, f).argtypes = None
d = ctypes.c_void_p(x.XOpenDisplay(None))
root = ctypes.c_ulong(x.XDefaultRootWindow(d))
atom = lambda n: x.XInternAtom(d, n, 0)
STATE, HORZ, VERT, XA_ATOM = atom(b"_NET_WM_STATE"), atom(b"_NET_WM_STATE_MAXIMIZED_HORZ"), atom(b"_NET_WM_STATE_MAXIMIZED_VERT"), 4
x.XSelectInput(d, root, ctypes.c_long(1 << 19))  # SubstructureNotifyMask: client messages sent to the root

# XClientMessageEvent on 64-bit: type at 0, window at 32, message_type at 40, data.l[5] at 56.
ev = (ctypes.c_long * 24)()
while True:
    x.XNextEvent(d, ev)
    if ctypes.c_int.from_buffer(ev).value != 33 or ev[5] != STATE:  # ClientMessage, _NET_WM_STATE
        continue
    if ev[7] in (1, 2) and HORZ in (ev[8], ev[9]) and VERT in (ev[8], ev[9]):  # add or toggle
        win = ctypes.c_ulong(ev[4])
        x.XMoveResizeWindow(d, win, 0, 0, x.XDisplayWidth(d, 0), x.XDisplayHeight(d, 0))
        both = (ctypes.c_long * 2)(HORZ, VERT)
        x.XChangeProperty(d, win, ctypes.c_ulong(STATE), ctypes.c_ulong(XA_ATOM), 32, 0, both, 2)
        x.XFlush(d)
