/* Stand-in for user32 GetAsyncKeyState (출고·매입 검수 키보드): whether a key is down now, read from
 * the X keyboard (XQueryKeymap on the display, so keys typed into Xvfb register). The Windows
 * virtual-key code is mapped to its X keysym, and that to the display's keycode. 0x8000 = down;
 * the "pressed since the last call" bit is not kept. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *kdpy;   /* its own connection to the display */

/* The keys of the 검수 keyboard test (letters, digits, F1-F12, the rest by their VK_ code). */
static KeySym keysym_of(int vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;   case 0x09: return XK_Tab;        case 0x0D: return XK_Return;
    case 0x14: return XK_Caps_Lock;   case 0x15: return XK_Hangul;     case 0x19: return XK_Hangul_Hanja;
    case 0x1B: return XK_Escape;      case 0x20: return XK_space;      case 0x25: return XK_Left;
    case 0x26: return XK_Up;          case 0x27: return XK_Right;      case 0x28: return XK_Down;
    case 0x2E: return XK_Delete;      case 0x5B: return XK_Super_L;    case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;     case 0xA2: return XK_Control_L;  case 0xA3: return XK_Control_R;
    case 0xA4: return XK_Alt_L;       case 0xA5: return XK_Alt_R;      case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;       case 0xBC: return XK_comma;      case 0xBD: return XK_minus;
    case 0xBE: return XK_period;      case 0xBF: return XK_slash;      case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft; case 0xDC: return XK_backslash;  case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    }
    return NoSymbol;
}

short GetAsyncKeyState(int vk)
{
    char keys[32];
    KeySym s = keysym_of(vk);
    if (s == NoSymbol || (!kdpy && !(kdpy = XOpenDisplay(NULL)))) return 0;
    KeyCode k = XKeysymToKeycode(kdpy, s);
    XQueryKeymap(kdpy, keys);
    return k && (keys[k / 8] & (1 << (k % 8))) ? (short)0x8000 : 0;
}
