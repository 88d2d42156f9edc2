/* Stand-in for the Windows kernel32.dll: only SetErrorMode, the call Worker.exe makes first.
   Built to bin/libkernel32.so; stubs/setup.sh maps kernel32.dll to it for the assembly Worker. */

static int errorMode;

int SetErrorMode(int uMode)
{
    int previous = errorMode;
    errorMode = uMode;
    return previous;
}
