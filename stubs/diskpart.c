/* Stand-in for Windows' diskpart: "diskpart /s FILE" runs the script on machine.txt, the simulated
   machine in the working folder, and stops with exit code 1 at the first line that fails. */
#include <ctype.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include "machine.h"

#define MB 1048576ULL

static char disk[16];
static int partition = -1;

static unsigned long long number(int line, const char *key)
{
	const char *value = machine_get(line, key);

	return value ? strtoull(value, NULL, 10) : 0;
}

/* The lines of the selected disk's partitions, in disk order; whether one is a GPT partition */
static int partitions(int *lines, int *gpt)
{
	int count = 0;

	*gpt = 0;
	for (int line = machine_find(0, "Win32_DiskPartition", "DiskIndex", disk); line >= 0; line = machine_find(line + 1, "Win32_DiskPartition", "DiskIndex", disk)) {
		*gpt |= strncmp(machine_get(line, "Type"), "GPT:", 4) == 0;
		lines[count++] = line;
	}
	return count;
}

static int select_partition(int number)
{
	int lines[256], gpt, count = partitions(lines, &gpt);

	/* diskpart also counts a GPT disk's Microsoft Reserved partition, number 2, which WMI does not list */
	if (gpt && number >= 2)
		number = (number == 2) ? 0 : number - 1;
	if (number < 1 || number > count)
		return 0;
	partition = lines[number - 1];
	return 1;
}

static int create_partition(unsigned long long size)
{
	int lines[256], gpt, count = partitions(lines, &gpt), disk_line = machine_find(0, "Win32_DiskDrive", "Index", disk), i;
	unsigned long long start = MB;
	char text[32];

	for (i = 0; i < count && number(lines[i], "StartingOffset") < start + size; i++)
		if (number(lines[i], "StartingOffset") + number(lines[i], "Size") > start)
			start = number(lines[i], "StartingOffset") + number(lines[i], "Size");
	if (i == count && start + size > number(disk_line, "Size"))
		return 0;

	partition = machine_insert(i < count ? lines[i] : (count ? lines[count - 1] + 1 : machine_lines), "Win32_DiskPartition");
	machine_set(partition, "DiskIndex", disk);
	machine_set(partition, "Index", "0");
	machine_set(partition, "Type", gpt ? "GPT: Basic Data" : "Installable File System");
	sprintf(text, "%llu", start);
	machine_set(partition, "StartingOffset", text);
	sprintf(text, "%llu", size);
	machine_set(partition, "Size", text);

	count = partitions(lines, &gpt);
	for (i = 0; i < count; i++) {
		sprintf(text, "%d", i);
		machine_set(lines[i], "Index", text);
	}
	sprintf(text, "%d", count);
	machine_set(machine_find(0, "Win32_DiskDrive", "Index", disk), "Partitions", text);
	return 1;
}

static int format(const char *label)
{
	int disk_line = machine_find(0, "Win32_DiskDrive", "Index", disk), line;
	const char *interface = machine_get(disk_line, "InterfaceType");
	char guid[64];

	if (partition < 0)
		return 0;
	sprintf(guid, "\\\\?\\Volume{%08x-%04x-%04x-%04x-%08x%04x}\\", rand(), rand() & 0xffff, rand() & 0xffff, rand() & 0xffff, rand(), rand() & 0xffff);
	line = machine_insert(machine_lines, "Win32_Volume");
	machine_set(line, "DeviceID", guid);
	machine_set(line, "Label", label);
	machine_set(line, "DriveLetter", "");
	machine_set(line, "DriveType", (interface && strcmp(interface, "USB") == 0) ? "2" : "3");
	machine_set(line, "FileSystem", "FAT32");
	return 1;
}

static int shrink(unsigned long long size)
{
	char text[32];

	if (partition < 0 || number(partition, "Size") <= size)
		return 0;
	sprintf(text, "%llu", number(partition, "Size") - size);
	machine_set(partition, "Size", text);
	return 1;
}

static int run(const char *line)
{
	char command[512], label[256] = "";
	unsigned long long size;
	int index;
	char *found;

	for (index = 0; line[index] && index < (int)sizeof command - 1; index++)
		command[index] = tolower((unsigned char)line[index]);
	command[index] = 0;

	if (sscanf(command, " select disk %d", &index) == 1) {
		sprintf(disk, "%d", index);
		partition = -1;
		return machine_find(0, "Win32_DiskDrive", "Index", disk) >= 0;
	}
	if (sscanf(command, " select partition %d", &index) == 1)
		return select_partition(index);
	if (sscanf(command, " create partition primary size=%llu", &size) == 1)
		return create_partition(size * MB);
	if (sscanf(command, " shrink desired=%llu", &size) == 1)
		return shrink(size * MB);
	if (strncmp(command + strspn(command, " \t"), "format", 6) == 0) {
		if ((found = strstr(command, "label=")))
			sscanf(line + (found - command) + 6, "\"%255[^\"]", label);
		return format(label);
	}
	return command[strspn(command, " \t")] == 0;
}

int main(int argc, char **argv)
{
	char line[512], name[256];
	FILE *script = NULL;
	struct dirent *entry;
	DIR *folder = opendir(".");
	int ok = 1;

	/* Mono hands "/s c:\windows\MellaDor\x.tmp" on without its backslashes: the script is the
	   file of the working folder whose name, backslashes removed, is that argument */
	while (argc == 3 && folder && !script && (entry = readdir(folder))) {
		int length = 0;

		for (const char *c = entry->d_name; *c; c++)
			if (*c != '\\')
				name[length++] = *c;
		name[length] = 0;
		if (strcmp(name, argv[2]) == 0)
			script = fopen(entry->d_name, "r");
	}
	if (!script || !machine_load())
		return 1;

	srand(time(NULL) ^ getpid());
	while (ok && fgets(line, sizeof line, script)) {
		line[strcspn(line, "\r\n")] = 0;
		if (strncasecmp(line, "exit", 4) == 0)
			break;
		ok = run(line);
	}
	machine_save();
	return ok ? 0 : 1;
}
