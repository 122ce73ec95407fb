/* A small application for the updater's test: notes its start beside itself, then waits. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[4096];
    snprintf(path, sizeof path, "%s", argv[0]);
    strcpy(strrchr(path, '/') + 1, "started.txt");
    FILE *f = fopen(path, "a");
    fprintf(f, "%d\n", (int)getpid());
    fclose(f);
    sleep(120);
    return 0;
}
