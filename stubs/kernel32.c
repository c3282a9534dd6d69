/* Stand-in for the WinExec of Windows' kernel32.dll, so that the uninstaller's last step runs under
   Mono; built to libkernel32.so. Mono maps kernel32.dll into its own process, so the library is
   found only when preloaded: LD_PRELOAD=<absolute path>/libkernel32.so. It prints the command line
   and the show value on one line and answers 33 (started); the batch file is not run here. */
#include <stdio.h>

unsigned int WinExec(const char *cmdLine, unsigned int show)
{
    printf("WinExec %s %u\n", cmdLine, show);
    fflush(stdout);
    return 33;
}
