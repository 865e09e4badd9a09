/* Stand-in for the Unity game, which can't be had here. Native, so that Updater.GameRunning
   sees it under its own name and path (a managed program shows as mono-sgen). It says that it
   started and in which folder, stays open a while, then exits. */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    char dir[4096];
    printf("Bomb Clash (stand-in game) started in %s\n", getcwd(dir, sizeof dir) ? dir : "?");
    fflush(stdout);
    sleep(30);
    return 0;
}
