/*
 * Stand-in for the five GDI calls of PanelUpgrader.GaugeBlt: CreateCompatibleDC, SelectObject,
 * DeleteDC and DeleteObject of gdi32.dll, and TransparentBlt of msimg32.dll. Mono maps gdi32 to
 * libgdiplus, which has none of them, and there is no msimg32. Under libgdiplus the HDC of Graphics.GetHdc() is the
 * GpGraphics itself, marked busy until GdipReleaseDC, and Bitmap.GetHbitmap() gives a GDI+ bitmap,
 * so the colour-keyed copy is drawn with GDI+. The program's .config maps both DLLs here.
 */
#include <stdlib.h>

typedef int GpStatus;
typedef unsigned int ARGB;

GpStatus GdipGetDC(void *graphics, void **hdc);
GpStatus GdipReleaseDC(void *graphics, void *hdc);
GpStatus GdipCreateImageAttributes(void **attributes);
GpStatus GdipDisposeImageAttributes(void *attributes);
GpStatus GdipDisposeImage(void *image);
GpStatus GdipSetImageAttributesColorKeys(void *attributes, int type, int enable, ARGB low, ARGB high);
GpStatus GdipDrawImageRectRectI(void *graphics, void *image, int dstx, int dsty, int dstwidth, int dstheight,
	int srcx, int srcy, int srcwidth, int srcheight, int srcUnit, void *attributes, void *callback, void *callbackData);

/* A memory DC holds the bitmap selected into it. */
typedef struct
{
	void *bitmap;
} MemoryDC;

void *CreateCompatibleDC(void *hdc)
{
	return calloc(1, sizeof(MemoryDC));
}

void *SelectObject(void *hdc, void *object)
{
	MemoryDC *dc = hdc;
	void *old = dc->bitmap;
	dc->bitmap = object;
	return old;
}

int DeleteDC(void *hdc)
{
	free(hdc);
	return 1;
}

/* The bitmap of Bitmap.GetHbitmap() is a copy of its own. */
int DeleteObject(void *object)
{
	return GdipDisposeImage(object) == 0;
}

/* Copies the source DC's bitmap onto the destination, leaving out the pixels of the colour
 * crTransparent (a COLORREF, 0x00BBGGRR). */
int TransparentBlt(void *hdcDest, int xDest, int yDest, int wDest, int hDest,
	void *hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, unsigned int crTransparent)
{
	MemoryDC *src = hdcSrc;
	void *attributes;
	void *hdc;
	GpStatus status;
	ARGB key = 0xFF000000u | (crTransparent & 0xFFu) << 16 | (crTransparent & 0xFF00u) | (crTransparent >> 16 & 0xFFu);

	if (src == NULL || src->bitmap == NULL || GdipCreateImageAttributes(&attributes) != 0)
		return 0;
	/* ColorAdjustTypeDefault */
	GdipSetImageAttributesColorKeys(attributes, 0, 1, key, key);
	/* The destination is busy while its HDC is out: it is freed for the draw and taken again. */
	GdipReleaseDC(hdcDest, hdcDest);
	/* UnitPixel */
	status = GdipDrawImageRectRectI(hdcDest, src->bitmap, xDest, yDest, wDest, hDest, xSrc, ySrc, wSrc, hSrc, 2, attributes, NULL, NULL);
	GdipGetDC(hdcDest, &hdc);
	GdipDisposeImageAttributes(attributes);
	return status == 0;
}
