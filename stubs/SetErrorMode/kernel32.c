/* Stand-in for the Windows kernel32 SetErrorMode that the thumbnail worker calls first:
   built on non-Windows machines as libkernel32.dll.so, a name that DllImport("kernel32.dll") probes there.
   It keeps the process error mode and returns the previous one. */

static unsigned int error_mode;

unsigned int SetErrorMode(unsigned int mode)
{
    unsigned int previous = error_mode;
    error_mode = mode;
    return previous;
}
