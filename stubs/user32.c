/* Stand-in for user32.dll as WindowForeground calls it. Mono finds "user32.dll" as libuser32.so
 * beside the exe. This machine has no window manager to ask, so no window is ever in front and
 * asking for one changes nothing. */

void *GetForegroundWindow(void)
{
    return 0;
}

int SetForegroundWindow(void *hWnd)
{
    return 0;
}

void keybd_event(unsigned char bVk, unsigned char bScan, unsigned int dwFlags, int dwExtraInfo)
{
}
