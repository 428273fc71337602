/* Stand-in for the native point-cloud engine XStreamEngine (libXStreamEngine.so), written from the
 * callers of 003_AllaRo/src/sdk/XStreamEngine.cs. Clouds are read and written as PTS-layout text
 * (a count line, then "x y z intensity r g b" lines) whatever the file's extension. Nothing is drawn.
 * A clip box holds until the next render or selection. Screen pixels count from the viewport's
 * top-left corner. The dongle, the sign-in service and the image service always refuse. */
#define _GNU_SOURCE
#include <locale.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAXCLOUDS 256
#define MAXWINDOWS 64
#define PICK_PIXELS 5.0
#define CLASH_DISTANCE 0.01

typedef struct { double p[3]; unsigned char c[5]; char sel, del; } Point; /* c: r g b intensity class */
typedef struct { int used, enabled, hide; long n; Point *pts; double scale, m[16], box[6]; } Cloud;

static Cloud clouds[MAXCLOUDS];
static double clipPlanes[36];
static int clipActive;
static double renderView[16], renderProj[16];
static int renderViewport[4], renderWindow, vectorMode = -1;
static int windowCounts[MAXWINDOWS];
static char windowRendered[MAXWINDOWS];
static int *hull, hullSize;
static FILE *vpcFile;
static long vpcCount;

/* --- helpers --- */

/* Wide string (unit bytes 2: UTF-16, 4: UTF-32) to UTF-8. */
static void toUtf8(const void *s, int unit, char *out, int size)
{
	int o = 0;
	for (int i = 0; s; i++) {
		unsigned int c = unit == 2 ? ((const unsigned short *)s)[i] : ((const unsigned int *)s)[i];
		if (c == 0) break;
		if (unit == 2 && c >= 0xD800 && c < 0xDC00) {
			c = 0x10000 + ((c - 0xD800) << 10) + (((const unsigned short *)s)[++i] - 0xDC00);
		}
		if (o + 5 >= size) break;
		if (c < 0x80) out[o++] = c;
		else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
		else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
		else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
	}
	out[o] = 0;
}

static Cloud *cloudAt(int id)
{
	return (id >= 0 && id < MAXCLOUDS && clouds[id].used) ? &clouds[id] : NULL;
}

/* Position handed back: the model matrix (column-major) applied to the scaled point. */
static void world(const Cloud *c, const double *p, double *w)
{
	double s[3] = {p[0] * c->scale, p[1] * c->scale, p[2] * c->scale};
	for (int k = 0; k < 3; k++) w[k] = c->m[k] * s[0] + c->m[4 + k] * s[1] + c->m[8 + k] * s[2] + c->m[12 + k];
}

/* Inside when on the inner side (dot(normal, p - point) <= 0) of all the planes. */
static int inPlanes(const double *planes, int size, const double *w)
{
	for (int k = 0; k < size; k++) {
		const double *q = planes + k * 6;
		if (q[0] * (w[0] - q[3]) + q[1] * (w[1] - q[4]) + q[2] * (w[2] - q[5]) > 0) return 0;
	}
	return 1;
}

static int inClip(const double *w) { return !clipActive || inPlanes(clipPlanes, 6, w); }

static int drawn(const Cloud *c, const Point *p, double *w)
{
	world(c, p->p, w);
	return c->enabled && !p->del && !(c->hide && p->sel) && inClip(w);
}

/* Projects with view and projection (column-major, OpenGL); pixel y counts from the top. */
static int project(const double *view, const double *proj, const int *vp, const double *w, double *px)
{
	double e[4], c[4];
	for (int k = 0; k < 4; k++) e[k] = view[k] * w[0] + view[4 + k] * w[1] + view[8 + k] * w[2] + view[12 + k];
	for (int k = 0; k < 4; k++) c[k] = proj[k] * e[0] + proj[4 + k] * e[1] + proj[8 + k] * e[2] + proj[12 + k] * e[3];
	if (c[3] <= 0) return 0;
	px[0] = vp[0] + (c[0] / c[3] + 1) / 2 * vp[2];
	px[1] = vp[1] + (1 - c[1] / c[3]) / 2 * vp[3];
	px[2] = c[2] / c[3];
	return 1;
}

static int inPolygon(const int *poly, int size, double x, double y)
{
	int in = 0;
	for (int i = 0, j = size - 1; i < size; j = i++) {
		double xi = poly[i * 2], yi = poly[i * 2 + 1], xj = poly[j * 2], yj = poly[j * 2 + 1];
		if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) in = !in;
	}
	return in;
}

static int countDrawn(void)
{
	int count = 0;
	double w[3];
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && j < clouds[i].n; j++) count += drawn(&clouds[i], &clouds[i].pts[j], w);
	return count;
}

static double cross(const int *o, const int *a, const int *b)
{
	return (double)(a[0] - o[0]) * (b[1] - o[1]) - (double)(a[1] - o[1]) * (b[0] - o[0]);
}

static int comparePixels(const void *a, const void *b)
{
	const int *p = a, *q = b;
	return p[0] != q[0] ? p[0] - q[0] : p[1] - q[1];
}

/* Convex hull (monotone chain) in pixels of the drawn points, under the last render camera. */
static void buildHull(void)
{
	int n = 0, *px = malloc(sizeof(int) * 2 * (countDrawn() + 1));
	double w[3], s[3];
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && j < clouds[i].n; j++)
			if (drawn(&clouds[i], &clouds[i].pts[j], w) && project(renderView, renderProj, renderViewport, w, s)) {
				px[n * 2] = (int)lround(s[0]);
				px[n * 2 + 1] = (int)lround(s[1]);
				n++;
			}
	qsort(px, n, sizeof(int) * 2, comparePixels);
	free(hull);
	hull = malloc(sizeof(int) * 2 * (2 * n + 1));
	int k = 0;
	for (int pass = 0; pass < 2; pass++) {
		int start = k;
		for (int a = 0; a < n; a++) {
			int *p = px + (pass ? n - 1 - a : a) * 2;
			while (k >= start + 2 && cross(hull + (k - 2) * 2, hull + (k - 1) * 2, p) <= 0) k--;
			hull[k * 2] = p[0];
			hull[k * 2 + 1] = p[1];
			k++;
		}
		if (k > 0) k--;
	}
	if (n == 1) k = 1;
	if (k > 0) { hull[k * 2] = hull[0]; hull[k * 2 + 1] = hull[1]; k++; } /* closed */
	hullSize = k;
	free(px);
}

static double distanceToTriangle(const double *p, const double *a, const double *b, const double *c)
{
	double ab[3], ac[3], ap[3], n[3], q[3];
	for (int k = 0; k < 3; k++) { ab[k] = b[k] - a[k]; ac[k] = c[k] - a[k]; ap[k] = p[k] - a[k]; }
	n[0] = ab[1] * ac[2] - ab[2] * ac[1]; n[1] = ab[2] * ac[0] - ab[0] * ac[2]; n[2] = ab[0] * ac[1] - ab[1] * ac[0];
	double nn = n[0] * n[0] + n[1] * n[1] + n[2] * n[2], best = INFINITY;
	if (nn > 0) {
		/* Barycentric coordinates of the projection onto the triangle's plane. */
		double t = (ap[0] * n[0] + ap[1] * n[1] + ap[2] * n[2]) / nn;
		for (int k = 0; k < 3; k++) q[k] = ap[k] - t * n[k];
		double d00 = ab[0] * ab[0] + ab[1] * ab[1] + ab[2] * ab[2], d01 = ab[0] * ac[0] + ab[1] * ac[1] + ab[2] * ac[2];
		double d11 = ac[0] * ac[0] + ac[1] * ac[1] + ac[2] * ac[2];
		double d20 = q[0] * ab[0] + q[1] * ab[1] + q[2] * ab[2], d21 = q[0] * ac[0] + q[1] * ac[1] + q[2] * ac[2];
		double v = (d11 * d20 - d01 * d21) / (d00 * d11 - d01 * d01), u = (d00 * d21 - d01 * d20) / (d00 * d11 - d01 * d01);
		if (v >= 0 && u >= 0 && u + v <= 1) return fabs(t) * sqrt(nn);
	}
	const double *e[3][2] = {{a, b}, {b, c}, {c, a}};
	for (int i = 0; i < 3; i++) {
		double d[3], f[3], dd = 0, t = 0, r = 0;
		for (int k = 0; k < 3; k++) { d[k] = e[i][1][k] - e[i][0][k]; f[k] = p[k] - e[i][0][k]; dd += d[k] * d[k]; t += f[k] * d[k]; }
		t = dd > 0 ? fmax(0, fmin(1, t / dd)) : 0;
		for (int k = 0; k < 3; k++) r += (f[k] - t * d[k]) * (f[k] - t * d[k]);
		best = fmin(best, sqrt(r));
	}
	return best;
}

/* --- engine --- */

int initEngine(const char *licenseKey) { return 0; }
void shutdownEngine(void) {}
void unregisterWindow(int window) { if (window >= 0 && window < MAXWINDOWS) windowRendered[window] = 0; }

void reset(void)
{
	for (int i = 0; i < MAXCLOUDS; i++) { free(clouds[i].pts); clouds[i].pts = NULL; clouds[i].used = 0; }
	clipActive = 0;
}

/* --- clouds --- */

/* path: SDKUtils.StringToBytes, UTF-32 on Unix. */
int loadPointCloudFile(const unsigned int *path, int editable)
{
	char name[4096], line[512];
	long count, n = 0;
	int id = 0;
	toUtf8(path, 4, name, sizeof name);
	while (id < MAXCLOUDS && clouds[id].used) id++;
	FILE *f = fopen(name, "r");
	if (!f || id == MAXCLOUDS) { if (f) fclose(f); return -1; }
	locale_t c = newlocale(LC_ALL_MASK, "C", (locale_t)0), old = uselocale(c);
	Point *pts = NULL;
	if (fgets(line, sizeof line, f) && sscanf(line, "%ld", &count) == 1 && count >= 0) {
		pts = calloc(count + 1, sizeof(Point));
		for (; n < count && fgets(line, sizeof line, f); n++) {
			double x, y, z, in = 2040;
			int r = 0, g = 0, b = 0;
			if (sscanf(line, "%lf %lf %lf %lf %d %d %d", &x, &y, &z, &in, &r, &g, &b) < 3) break;
			int level = (int)lround((in + 2048) / 16);
			Point p = {{x, y, z}, {r, g, b, level < 0 ? 0 : level > 255 ? 255 : level, 0}, 0, 0};
			pts[n] = p;
		}
	}
	uselocale(old);
	freelocale(c);
	fclose(f);
	if (!pts || n < count) { free(pts); return -1; }
	Cloud *cl = &clouds[id];
	memset(cl, 0, sizeof *cl);
	cl->used = cl->enabled = 1;
	cl->n = n;
	cl->pts = pts;
	cl->scale = 1;
	for (int k = 0; k < 16; k += 5) cl->m[k] = 1;
	for (int k = 0; k < 3; k++) { cl->box[k] = n ? INFINITY : 0; cl->box[k + 3] = n ? -INFINITY : 0; }
	for (long j = 0; j < n; j++)
		for (int k = 0; k < 3; k++) { cl->box[k] = fmin(cl->box[k], pts[j].p[k]); cl->box[k + 3] = fmax(cl->box[k + 3], pts[j].p[k]); }
	return id;
}

void closePointCloud(int id)
{
	Cloud *c = cloudAt(id);
	if (c) { free(c->pts); c->pts = NULL; c->used = 0; }
}

void setEnabled(int id, int enabled) { Cloud *c = cloudAt(id); if (c) c->enabled = enabled; }

long getPointCount(int id)
{
	Cloud *c = cloudAt(id);
	long count = 0;
	for (long j = 0; c && j < c->n; j++) count += !c->pts[j].del;
	return count;
}

/* Both fill min xyz then max xyz of the cloud as read. */
void getBoundingBox(int id, double *box) { Cloud *c = cloudAt(id); if (c) memcpy(box, c->box, sizeof c->box); }
void getOrigin(int id, double *box) { getBoundingBox(id, box); }
void setScale(int id, double scale) { Cloud *c = cloudAt(id); if (c) c->scale = scale; }
void setPointCloudPosition(int id, const double *matrix) { Cloud *c = cloudAt(id); if (c) memcpy(c->m, matrix, sizeof c->m); }

void setPointCloudProperties(int id, int quality, float size, float ratio, int colour, int smoothing, float red, float green,
	float blue, float brightness, float contrast, int opacity, int useLasColours, int clipSafe, float range, float strength,
	float whitePoint, float resolution, int renderGaussian, float masterRed, float masterGreen, float masterBlue, float masterAlpha) {}

void restorePointCloud(int id)
{
	Cloud *c = cloudAt(id);
	for (long j = 0; c && j < c->n; j++) c->pts[j].del = 0;
}

/* One node, a leaf (3 zero bytes), holding the whole cloud; colours 5 bytes a point as getSelectedPoints. */
int getVersion(int id) { return 1; }
long getNodeCount(int id) { return cloudAt(id) ? 1 : 0; }
long getReserved(int id) { return 0; }
void getTreeStructure(int id, unsigned char *structure) { if (cloudAt(id)) memset(structure, 0, 3); }
int getNodePointCount(int id, int node) { return node == 0 ? (int)getPointCount(id) : 0; }

int getNodePoints(double *positions, unsigned char *colours, int id, int node, int applyTransforms)
{
	Cloud *c = cloudAt(id);
	int n = 0;
	for (long j = 0; c && node == 0 && j < c->n; j++) {
		if (c->pts[j].del) continue;
		if (applyTransforms) world(c, c->pts[j].p, positions + n * 3);
		else memcpy(positions + n * 3, c->pts[j].p, sizeof(double) * 3);
		memcpy(colours + n * 5, c->pts[j].c, 5);
		n++;
	}
	return n;
}

/* --- selection --- */

void activateClipBox(const double *parameters, const float *colour, int type)
{
	memcpy(clipPlanes, parameters, sizeof clipPlanes);
	clipActive = 1;
}

void selectAllPoints(void)
{
	double w[3];
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && clouds[i].enabled && j < clouds[i].n; j++) {
			world(&clouds[i], clouds[i].pts[j].p, w);
			if (!clouds[i].pts[j].del && inClip(w)) clouds[i].pts[j].sel = 1;
		}
	clipActive = 0;
}

void clearSelectedPoints(void)
{
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && j < clouds[i].n; j++) clouds[i].pts[j].sel = 0;
}

void invertSelectedPoints(void)
{
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && clouds[i].enabled && j < clouds[i].n; j++)
			if (!clouds[i].pts[j].del) clouds[i].pts[j].sel = !clouds[i].pts[j].sel;
}

void setHideSelectedPoints(int id, int hide) { Cloud *c = cloudAt(id); if (c) c->hide = hide; }

void deleteSelectedPoints(void)
{
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && clouds[i].enabled && j < clouds[i].n; j++)
			if (clouds[i].pts[j].sel) { clouds[i].pts[j].del = 1; clouds[i].pts[j].sel = 0; }
}

long getSelectedPointsCount(void)
{
	long count = 0;
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && clouds[i].enabled && j < clouds[i].n; j++)
			count += clouds[i].pts[j].sel && !clouds[i].pts[j].del;
	return count;
}

/* Per point: 3 doubles, 5 bytes (r g b intensity class) and 56 extra bytes (left zero). */
void getSelectedPoints(double *positions, unsigned char *colours, unsigned char *extra, long from, long count)
{
	long index = 0, n = 0;
	for (int i = 0; i < MAXCLOUDS && n < count; i++)
		for (long j = 0; clouds[i].used && clouds[i].enabled && j < clouds[i].n && n < count; j++) {
			Point *p = &clouds[i].pts[j];
			if (!p->sel || p->del || index++ < from) continue;
			world(&clouds[i], p->p, positions + n * 3);
			memcpy(colours + n * 5, p->c, 5);
			if (extra) memset(extra + n * 56, 0, 56);
			n++;
		}
}

void selectPointsByScreen(const double *view, const double *proj, const int *viewport, const int *screenPoints, int size,
	int unselect, int invert)
{
	double w[3], s[3];
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && clouds[i].enabled && j < clouds[i].n; j++) {
			Point *p = &clouds[i].pts[j];
			world(&clouds[i], p->p, w);
			if (p->del || !inClip(w)) continue;
			int inside = project(view, proj, viewport, w, s) && inPolygon(screenPoints, size, s[0], s[1]);
			if (inside != !!invert) p->sel = !unselect;
		}
	clipActive = 0;
}

/* The volume is given as planes in activateClipBox's layout (normal xyz, point xyz, outward normals). */
void selectPointsByVolume(const double *parameters, int size, int unselect, int invert)
{
	double w[3];
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && clouds[i].enabled && j < clouds[i].n; j++) {
			Point *p = &clouds[i].pts[j];
			world(&clouds[i], p->p, w);
			if (!p->del && inPlanes(parameters, size, w) != !!invert) p->sel = !unselect;
		}
}

/* --- picking and drawing --- */

/* The callers read -1 as no point and otherwise a cloud id: the id of the cloud holding the drawn
 * point nearest the pixel within PICK_PIXELS; position gets its xyz and pixel distance, colour its 5 bytes. */
int findClosestPoint(const double *view, const double *proj, const int *viewport, int x, int y, double *position,
	unsigned char *colour)
{
	int found = -1;
	double best = PICK_PIXELS, bestDepth = INFINITY, w[3], s[3];
	for (int i = 0; i < MAXCLOUDS; i++)
		for (long j = 0; clouds[i].used && j < clouds[i].n; j++) {
			if (!drawn(&clouds[i], &clouds[i].pts[j], w) || !project(view, proj, viewport, w, s)) continue;
			double d = hypot(s[0] - x, s[1] - y);
			if (d < best || (d == best && s[2] < bestDepth)) {
				best = d;
				bestDepth = s[2];
				found = i;
				memcpy(position, w, sizeof w);
				position[3] = d;
				memcpy(colour, clouds[i].pts[j].c, 5);
			}
		}
	return found;
}

/* Nothing here reads the camera: picking and selecting take their own matrices. */
void setCamera(int window, const double *view, const double *proj, const double *eye, double scaleToMeters, int viewSize,
	int waitForCache, int forceLoad) {}

void setRenderCamera(int window, const double *view, const double *proj, const int *viewportOffscreen, const int *viewportOnscreen,
	int lightState, const float *lightDirection, int rebuildGPU)
{
	memcpy(renderView, view, sizeof renderView);
	memcpy(renderProj, proj, sizeof renderProj);
	memcpy(renderViewport, viewportOnscreen, sizeof renderViewport);
	renderWindow = window;
}

void setSolidWorksProjectionMatrix(const double *view, const double *proj) {}

void activateShader(const double *planeNormal, const double *pointOnPlane, float blend, float offset, float distance, int repeat,
	int hue, const float *colour1, const float *colour2, const float *colour3) {}

/* Draws nothing: records what the render camera's window would draw, then drops the clip box. */
void render(void)
{
	if (renderWindow >= 0 && renderWindow < MAXWINDOWS) {
		windowCounts[renderWindow] = countDrawn();
		windowRendered[renderWindow] = 1;
	}
	if (vectorMode >= 0) buildHull();
	clipActive = 0;
}

int getWindowPointCount(int window)
{
	return window >= 0 && window < MAXWINDOWS && windowRendered[window] ? windowCounts[window] : countDrawn();
}

/* --- vectorising: one closed line, the hull --- */

void setupVectorRender(float param) { vectorMode = param < 0 ? -1 : 0; }
void vectoriseDisplay(int outline) { buildHull(); }
int getVectorLineCount(void) { return hullSize > 0 ? 1 : 0; }
int getVectorLineSize(int line) { return line == 0 ? hullSize : 0; }
void getVectorLine(int line, int *points) { if (line == 0) memcpy(points, hull, sizeof(int) * 2 * hullSize); }

/* --- new clouds: written as PTS-layout text (filePath LPWStr: UTF-16; licenseKey UTF-8) --- */

int createVPC(const unsigned short *filePath, const double *bounds, long pointCount, const char *licenseKey, int mode)
{
	char name[4096];
	toUtf8(filePath, 2, name, sizeof name);
	if (vpcFile) fclose(vpcFile);
	vpcFile = fopen(name, "w");
	vpcCount = 0;
	if (vpcFile) fprintf(vpcFile, "%ld\n", pointCount);
	return vpcFile != NULL;
}

int addPoints(const double *position, const unsigned char *colours, const float *gaussian, int count)
{
	if (!vpcFile) return 0;
	locale_t c = newlocale(LC_ALL_MASK, "C", (locale_t)0), old = uselocale(c);
	for (int j = 0; j < count; j++)
		fprintf(vpcFile, "%.17g %.17g %.17g %d %d %d %d\n", position[j * 3], position[j * 3 + 1], position[j * 3 + 2],
			colours[j * 5 + 3] * 16 - 2048, colours[j * 5], colours[j * 5 + 1], colours[j * 5 + 2]);
	uselocale(old);
	freelocale(c);
	vpcCount += count;
	return 1;
}

void indexVPC(double noiseFilter, double resolution, double minSpacing, double scale)
{
	if (vpcFile) fclose(vpcFile);
	vpcFile = NULL;
}

long getVPCProgress(int type) { return vpcFile ? vpcCount : 0; }

/* --- clash: points of the cloud within CLASH_DISTANCE; the count, and up to limit positions --- */

int doPointCloudCollision(int id, int testId, int limit, double *collisions)
{
	Cloud *a = cloudAt(id), *b = cloudAt(testId);
	int count = 0;
	double w[3], v[3];
	for (long j = 0; a && b && j < a->n; j++) {
		if (a->pts[j].del) continue;
		world(a, a->pts[j].p, w);
		for (long k = 0; k < b->n; k++) {
			if (b->pts[k].del) continue;
			world(b, b->pts[k].p, v);
			if (hypot(hypot(w[0] - v[0], w[1] - v[1]), w[2] - v[2]) <= CLASH_DISTANCE) {
				if (count < limit) memcpy(collisions + count * 3, w, sizeof w);
				count++;
				break;
			}
		}
	}
	return count;
}

/* triangles: 9 doubles each, placed by modelMatrix (column-major). */
int doMeshCollision(int id, int limit, double *collisions, const double *triangles, int triangleCount, const double *modelMatrix)
{
	Cloud *a = cloudAt(id);
	int count = 0;
	double w[3], t[9];
	for (long j = 0; a && j < a->n; j++) {
		if (a->pts[j].del) continue;
		world(a, a->pts[j].p, w);
		for (int i = 0; i < triangleCount; i++) {
			for (int v = 0; v < 3; v++)
				for (int k = 0; k < 3; k++) {
					const double *p = triangles + i * 9 + v * 3;
					t[v * 3 + k] = modelMatrix[k] * p[0] + modelMatrix[4 + k] * p[1] + modelMatrix[8 + k] * p[2] + modelMatrix[12 + k];
				}
			if (distanceToTriangle(w, t, t + 3, t + 6) <= CLASH_DISTANCE) {
				if (count < limit) memcpy(collisions + count * 3, w, sizeof w);
				count++;
				break;
			}
		}
	}
	return count;
}

/* --- licence and services: always refused / unpaid --- */

int dinkeyCheck(void) { return 1; }
int loginBrarelin(const void *username, const void *password, int softwareType) { return 1; }
int getBrarelinTier(void) { return 0; }
long getBrarelinStorage(void) { return 0; }
const unsigned int *listBrarelinFiles(void) { static const unsigned int empty[1] = {0}; return empty; }
int loadPointCloudURL(const void *url) { return -1; }
int getCredits(void) { return 0; }
int ProcessImageDataAI(const unsigned char *imageData, int imageDataSize, const unsigned char *text, int textSize,
	unsigned char *returnBuffer, int ratio, int resolution) { return 0; }
