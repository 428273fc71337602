/* Stand-in for the E57 and RCP writer libraries e57Java_x64 and RCPLibrary (libe57Java_x64.so,
 * libRCPLibrary.so), written from 003_AllaRo/src/file/E57Writer.cs and RECAPWriter.cs. Neither
 * format is rebuilt: the points are written in the order given as "x y z r g b intensity" lines. */
#define _GNU_SOURCE
#include <locale.h>
#include <stdio.h>

static FILE *out;

static void openOut(const char *path)
{
	if (out) fclose(out);
	out = fopen(path, "w");
}

/* colours: stride bytes a point, r g b intensity first. */
static void writeOut(const double *coordinates, const unsigned char *colours, int stride, long count)
{
	if (!out) return;
	locale_t c = newlocale(LC_ALL_MASK, "C", (locale_t)0), old = uselocale(c);
	for (long j = 0; j < count; j++) {
		const unsigned char *k = colours + j * stride;
		fprintf(out, "%.17g %.17g %.17g %d %d %d %d\n", coordinates[j * 3], coordinates[j * 3 + 1], coordinates[j * 3 + 2],
			k[0], k[1], k[2], k[3]);
	}
	uselocale(old);
	freelocale(c);
}

static void closeOut(void)
{
	if (out) fclose(out);
	out = NULL;
}

/* e57Java_x64: the file as named (UTF-8); the first point's position is not needed. */
void openWriter(const char *filename, long numPoints, double x, double y, double z) { openOut(filename); }
void writeData(int numPoints, const double *coordinates, const unsigned char *colours) { writeOut(coordinates, colours, 4, numPoints); }
void closeWriter(void) { closeOut(); }

/* RCPLibrary: folder + "/" + name + ".rcs" (UTF-8); colours carry 5 bytes a point (r g b intensity class). */
void saveFile(const char *folder, const char *filename, long numPoints)
{
	char path[4096];
	snprintf(path, sizeof path, "%s/%s.rcs", folder, filename);
	openOut(path);
}

void writePoints(const double *coordinates, const unsigned char *colours, long count) { writeOut(coordinates, colours, 5, count); }
void endSave(void) { closeOut(); }
