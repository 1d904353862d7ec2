/*
 * Stand-in for Coredll.dll, Windows CE's core library, which no machine here has: only the eight
 * functions that the Clipboard class imports. Mono loads it as libCoredll.so from beside
 * "Clipboard Saver.exe".
 * The clipboard is one file, so that it lasts from one process to the next: the path in
 * COREDLL_CLIPBOARD, else coredll-clipboard in the temp folder. It holds CF_UNICODETEXT text as
 * UTF-16LE without the terminator, and no other format. An open clipboard is an flock on the file
 * beside it named with ".lock" added, so OpenClipboard fails while another process has it open.
 * MessageBeep is the speaker: it writes a line naming the sound to standard error.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/file.h>

#define CF_UNICODETEXT 13

static char path[4096];
static uint16_t *data; /* the copy that GetClipboardData hands out; the clipboard owns it */
static int held = -1; /* the locked file while this process has the clipboard open */

static const char *clipboard_path(void)
{
	const char *p = getenv("COREDLL_CLIPBOARD"), *tmp = getenv("TMPDIR");
	if (p && *p)
		return p;
	snprintf(path, sizeof path, "%s/coredll-clipboard", tmp && *tmp ? tmp : "/tmp");
	return path;
}

int OpenClipboard(void *hWndNewOwner)
{
	char lock[sizeof path + 8];
	if (held >= 0)
		return 1;
	snprintf(lock, sizeof lock, "%s.lock", clipboard_path());
	held = open(lock, O_RDWR | O_CREAT, 0666);
	if (held >= 0 && flock(held, LOCK_EX | LOCK_NB) == 0)
		return 1;
	if (held >= 0)
		close(held);
	held = -1;
	return 0;
}

int CloseClipboard(void)
{
	if (held < 0)
		return 0;
	close(held);
	held = -1;
	return 1;
}

int EmptyClipboard(void)
{
	unlink(clipboard_path());
	return 1;
}

int IsClipboardFormatAvailable(unsigned int uFormat)
{
	return uFormat == CF_UNICODETEXT && access(clipboard_path(), F_OK) == 0;
}

void *GetClipboardData(unsigned int uFormat)
{
	FILE *f;
	long size;
	if (uFormat != CF_UNICODETEXT || !(f = fopen(clipboard_path(), "rb")))
		return NULL;
	fseek(f, 0, SEEK_END);
	size = ftell(f) / 2;
	rewind(f);
	free(data);
	data = calloc(size + 1, 2);
	if (data && fread(data, 2, size, f) != (size_t)size)
		data[0] = 0;
	fclose(f);
	return data;
}

void *SetClipboardData(unsigned int uFormat, void *hMem)
{
	const uint16_t *text = hMem;
	size_t n = 0;
	FILE *f;
	if (uFormat != CF_UNICODETEXT || !hMem || !(f = fopen(clipboard_path(), "wb")))
		return NULL;
	while (text[n])
		n++;
	fwrite(text, 2, n, f);
	fclose(f);
	return hMem;
}

void *LocalAlloc(int uFlags, int uBytes) { return malloc(uBytes); }

void MessageBeep(int Flags)
{
	fprintf(stderr, "MessageBeep 0x%x\n", Flags);
}
