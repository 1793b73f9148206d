/* machine.txt, the simulated Windows machine in the working folder that the stand-ins share:
   one WMI object a line, its class, then tab-separated Property=Value pairs (kernel32.c holds the code). */
extern int machine_lines;
int machine_load(void);
void machine_save(void);
int machine_find(int from, const char *cls, const char *key, const char *value);
const char *machine_get(int line, const char *key);
void machine_set(int line, const char *key, const char *value);
int machine_insert(int at, const char *cls);
