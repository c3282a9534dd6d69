/* Stand-in for Windows' shell32.dll, so that the uninstaller's ShellExecute runs under Mono; built
   to libshell32.so and found through LD_LIBRARY_PATH. Holds ShellExecute alone. The verb TaskbarunPin
   does what unpinning does to the taskbar's pinned folder: it removes that shortcut file. As on
   Windows, a value above 32 means done and 32 or less an error. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define DONE 33
#define FILE_NOT_FOUND 2
#define NO_ASSOCIATION 31

intptr_t ShellExecute(void *hwnd, const char *operation, const char *file, const char *parameters,
                      const char *directory, int show)
{
    if (operation == NULL || strcmp(operation, "TaskbarunPin") != 0)
        return NO_ASSOCIATION;
    return file != NULL && remove(file) == 0 ? DONE : FILE_NOT_FOUND;
}
