// Stand-in for the alarm server's Nimbus2.DLL and Nimbus3.DLL (built twice, with NIMBUS=2 and
// NIMBUS=3): SetCommandEntry writes each command it is handed to standard output.
#include <stdio.h>

int SetCommandEntry(const char *szCommand, int iCommandQueue)
{
	printf("Nimbus%d.DLL SetCommandEntry queue %d: %s\n", NIMBUS, iCommandQueue, szCommand);
	fflush(stdout);
	return 1;
}
