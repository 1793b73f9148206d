/* Stand-in for Windows' mountvol: "mountvol X:\ /s" mounts the EFI System Partition of disk 0 at X:,
   "mountvol X:\ /D" removes that mount point; on machine.txt, the simulated machine in the working folder. */
#include <ctype.h>
#include <string.h>
#include "machine.h"

int main(int argc, char **argv)
{
	char arguments[256] = "", letter[3];
	const char *option;
	int line;

	/* Mono hands "X:\ /s" on as the one argument "X:/s" */
	for (int i = 1; i < argc; i++)
		strncat(arguments, argv[i], sizeof arguments - strlen(arguments) - 1);
	option = strrchr(arguments, '/');
	letter[0] = toupper((unsigned char)arguments[0]);
	letter[1] = ':';
	letter[2] = 0;
	if (!option || !machine_load())
		return 1;

	if (tolower((unsigned char)option[1]) == 's') {
		for (line = machine_find(0, "Win32_DiskPartition", "DiskIndex", "0"); line >= 0; line = machine_find(line + 1, "Win32_DiskPartition", "DiskIndex", "0"))
			if (strcmp(machine_get(line, "Type"), "GPT: System") == 0)
				break;
		if (line < 0 || machine_find(0, NULL, "DriveLetter", letter) >= 0)
			return 1;
		machine_set(line, "DriveLetter", letter);
	} else {
		line = machine_find(0, "Win32_DiskPartition", "DriveLetter", letter);
		if (tolower((unsigned char)option[1]) != 'd' || line < 0)
			return 1;
		machine_set(line, "DriveLetter", "");
	}
	machine_save();
	return 0;
}
