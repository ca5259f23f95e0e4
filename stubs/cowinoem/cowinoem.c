/* STAND-IN for cowinoem.dll, the native command library of the host program that APIDestination
 * calls; the host program can't be had here. cowin_cmd appends each command it gets as one line
 * to the file named by the environment variable COWINOEM_LOG and answers true. */
#include <stdio.h>
#include <stdlib.h>

int cowin_cmd(const char *command)
{
    const char *path = getenv("COWINOEM_LOG");
    FILE *log = path ? fopen(path, "a") : NULL;
    if (log == NULL)
        return 0;
    fprintf(log, "%s\n", command);
    fclose(log);
    return 1;
}
