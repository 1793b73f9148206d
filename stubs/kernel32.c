/* Stand-in for the kernel32.dll volume calls of the installer, which Linux does not have: they work
   on machine.txt, the simulated machine in the working folder. Also holds the machine.txt code that
   the diskpart and mountvol stand-ins share (machine.h). */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "machine.h"

#define MAX_LINES 256
#define MAX_FIELDS 32
#define FIELD_LEN 256

int machine_lines;
static char fields[MAX_LINES][MAX_FIELDS][FIELD_LEN];
static int field_count[MAX_LINES];

int machine_load(void)
{
	char text[MAX_FIELDS * FIELD_LEN];
	FILE *file = fopen("machine.txt", "r");

	machine_lines = 0;
	if (!file)
		return 0;
	while (machine_lines < MAX_LINES && fgets(text, sizeof text, file)) {
		char *field = text, *tab;
		int count = 0;

		text[strcspn(text, "\r\n")] = 0;
		do {
			tab = strchr(field, '\t');
			if (tab)
				*tab = 0;
			snprintf(fields[machine_lines][count++], FIELD_LEN, "%s", field);
			field = tab + 1;
		} while (tab && count < MAX_FIELDS);
		field_count[machine_lines++] = count;
	}
	fclose(file);
	return 1;
}

void machine_save(void)
{
	FILE *file = fopen("machine.txt", "w");

	for (int line = 0; line < machine_lines; line++)
		for (int i = 0; i < field_count[line]; i++)
			fprintf(file, "%s%c", fields[line][i], i + 1 < field_count[line] ? '\t' : '\n');
	fclose(file);
}

/* The field "key=..." of a line, or NULL */
static char *machine_field(int line, const char *key)
{
	size_t length = strlen(key);

	for (int i = 1; i < field_count[line]; i++)
		if (strncasecmp(fields[line][i], key, length) == 0 && fields[line][i][length] == '=')
			return fields[line][i];
	return NULL;
}

/* A property's value; NULL when it is missing or empty */
const char *machine_get(int line, const char *key)
{
	char *field = machine_field(line, key);

	return (field && field[strlen(key) + 1]) ? field + strlen(key) + 1 : NULL;
}

void machine_set(int line, const char *key, const char *value)
{
	char *field = machine_field(line, key);

	if (!field)
		field = fields[line][field_count[line]++];
	snprintf(field, FIELD_LEN, "%s=%s", key, value);
}

/* The first line from 'from' on of class cls (any when NULL) whose key equals value (any when key is NULL); -1 when none */
int machine_find(int from, const char *cls, const char *key, const char *value)
{
	for (int line = from; line < machine_lines; line++) {
		const char *found = key ? machine_get(line, key) : NULL;

		if ((!cls || strcasecmp(fields[line][0], cls) == 0) && (!key || (found && strcasecmp(found, value) == 0)))
			return line;
	}
	return -1;
}

/* A new line of class cls before line 'at' */
int machine_insert(int at, const char *cls)
{
	memmove(fields[at + 1], fields[at], sizeof fields[0] * (machine_lines - at));
	memmove(field_count + at + 1, field_count + at, sizeof field_count[0] * (machine_lines - at));
	machine_lines++;
	snprintf(fields[at][0], FIELD_LEN, "%s", cls);
	field_count[at] = 1;
	return at;
}

static uint32_t last_error;
static int next_line;

static int fail(uint32_t error)
{
	last_error = error;
	return 0;
}

static int volume(const char *root)
{
	machine_load();
	return machine_find(0, "Win32_Volume", "DeviceID", root);
}

static void copy(char *buffer, int size, const char *value)
{
	snprintf(buffer, size, "%s", value ? value : "");
}

/* "X:\" as the drive letter "X:", or NULL for a folder */
static const char *drive_letter(const char *mount_point, char *letter)
{
	if (strlen(mount_point) != 3 || mount_point[1] != ':' || mount_point[2] != '\\')
		return NULL;
	letter[0] = toupper(mount_point[0]);
	letter[1] = ':';
	letter[2] = 0;
	return letter;
}

int FindNextVolume(intptr_t handle, char *name, uint32_t length)
{
	int line;

	machine_load();
	line = machine_find(next_line, "Win32_Volume", NULL, NULL);
	if (line < 0)
		return fail(18);
	next_line = line + 1;
	copy(name, length, machine_get(line, "DeviceID"));
	return 1;
}

intptr_t FindFirstVolume(char *name, uint32_t length)
{
	next_line = 0;
	return FindNextVolume(1, name, length) ? 1 : -1;
}

int FindVolumeClose(intptr_t handle)
{
	return 1;
}

int GetVolumeInformation(const char *root, char *label, int label_size, void *serial, void *max_component, void *flags, char *file_system, int file_system_size)
{
	int line = volume(root);

	if (line < 0)
		return fail(2);
	copy(label, label_size, machine_get(line, "Label"));
	copy(file_system, file_system_size, machine_get(line, "FileSystem"));
	return 1;
}

int GetDriveType(const char *root)
{
	int line = volume(root);
	const char *type = line < 0 ? "1" : machine_get(line, "DriveType");

	return type ? atoi(type) : 0;
}

int SetVolumeLabel(const char *root, const char *label)
{
	int line = volume(root);

	if (line < 0)
		return fail(2);
	machine_set(line, "Label", label);
	machine_save();
	return 1;
}

int SetVolumeMountPoint(const char *mount_point, const char *volume_name)
{
	int line = volume(volume_name);
	char letter[3];
	struct stat folder;

	if (line < 0)
		return fail(2);
	if (drive_letter(mount_point, letter)) {
		if (machine_find(0, NULL, "DriveLetter", letter) >= 0)
			return fail(183);
		machine_set(line, "DriveLetter", letter);
	} else {
		if (stat(mount_point, &folder) != 0 || !S_ISDIR(folder.st_mode))
			return fail(2);
		machine_set(line, "MountPoint", mount_point);
	}
	machine_save();
	return 1;
}

int DeleteVolumeMountPoint(const char *mount_point)
{
	char letter[3];
	const char *key = drive_letter(mount_point, letter) ? "DriveLetter" : "MountPoint";
	int line;

	machine_load();
	line = machine_find(0, "Win32_Volume", key, strcmp(key, "DriveLetter") == 0 ? letter : mount_point);
	if (line < 0)
		return fail(2);
	machine_set(line, key, "");
	machine_save();
	return 1;
}

uint32_t GetLastError(void)
{
	return last_error;
}

int GetLogicalDrives(void)
{
	int drives = 0;

	machine_load();
	for (int line = 0; line < machine_lines; line++) {
		const char *letter = machine_get(line, "DriveLetter");

		if (letter && isalpha(letter[0]))
			drives |= 1 << (toupper(letter[0]) - 'A');
	}
	return drives;
}

int GetVolumePathNamesForVolumeNameW(const uint16_t *volume_name, uint16_t *path_names, uint32_t length, uint32_t *returned_length)
{
	char name[FIELD_LEN];
	const char *letter;
	uint32_t count = 0;
	int i, line;

	for (i = 0; volume_name[i] && i < FIELD_LEN - 1; i++)
		name[i] = (char)volume_name[i];
	name[i] = 0;
	line = volume(name);
	if (line < 0)
		return fail(2);
	letter = machine_get(line, "DriveLetter");
	if (letter) {
		path_names[count++] = letter[0];
		path_names[count++] = ':';
		path_names[count++] = '\\';
		path_names[count++] = 0;
	}
	path_names[count++] = 0;
	*returned_length = count;
	return 1;
}
