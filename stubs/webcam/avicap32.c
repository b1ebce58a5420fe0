/*
 * Stand-in for the webcam: the Video for Windows capture window of avicap32.dll
 * (capCreateCaptureWindowA) and the WM_CAP_ messages that user32.dll's SendMessage carries to it,
 * for machines without a camera or Windows. Built as libavicap32.so; RenveTra.exe.config maps
 * both DLLs to it under Mono. Its camera films a colour test pattern that moves with each
 * grabbed frame, and save-DIB writes the last grabbed frame as a 24-bit BMP file.
 */
#include <stdint.h>
#include <stdio.h>

#define WM_CAP_START 0x400
#define WM_CAP_DRIVER_CONNECT (WM_CAP_START + 10)
#define WM_CAP_DRIVER_DISCONNECT (WM_CAP_START + 11)
#define WM_CAP_FILE_SAVEDIBA (WM_CAP_START + 25)
#define WM_CAP_SET_PREVIEW (WM_CAP_START + 50)
#define WM_CAP_SET_PREVIEWRATE (WM_CAP_START + 52)
#define WM_CAP_GRAB_FRAME (WM_CAP_START + 60)

enum { WIDTH = 320, HEIGHT = 240, ROW = WIDTH * 3 };

static int window, connected;
static unsigned frames;
static unsigned char frame[HEIGHT * ROW];

void *capCreateCaptureWindowA(const char *name, int style, int x, int y, int width, int height,
                              void *parent, int id)
{
    return &window;
}

/* Bottom-up BGR rows, as a DIB stores them. */
static void grab_frame(void)
{
    frames++;
    for (int y = 0; y < HEIGHT; y++)
        for (int x = 0; x < WIDTH; x++) {
            unsigned char *pixel = frame + y * ROW + x * 3;
            pixel[0] = (unsigned char)(x + frames * 8);
            pixel[1] = (unsigned char)y;
            pixel[2] = (unsigned char)((x ^ y) + frames);
        }
}

static void put32(unsigned char *at, uint32_t value)
{
    for (int i = 0; i < 4; i++)
        at[i] = (unsigned char)(value >> (8 * i));
}

static int save_dib(const char *path)
{
    unsigned char header[54] = { 'B', 'M' };
    put32(header + 2, sizeof header + sizeof frame); /* file size */
    put32(header + 10, sizeof header);               /* pixel data offset */
    put32(header + 14, 40);                          /* BITMAPINFOHEADER size */
    put32(header + 18, WIDTH);
    put32(header + 22, HEIGHT);
    header[26] = 1;                                  /* planes */
    header[28] = 24;                                 /* bits per pixel */
    put32(header + 34, sizeof frame);
    FILE *file = path ? fopen(path, "wb") : NULL;
    if (!file)
        return 0;
    int written = fwrite(header, sizeof header, 1, file) == 1 && fwrite(frame, sizeof frame, 1, file) == 1;
    return fclose(file) == 0 && written;
}

/* Answers TRUE (1) when the message was carried out, as the capture window does. */
intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, const char *lparam)
{
    if (hwnd != &window)
        return 0;
    switch (msg) {
    case WM_CAP_DRIVER_CONNECT:
        connected = wparam == 0; /* the one driver */
        return connected;
    case WM_CAP_DRIVER_DISCONNECT:
        connected = 0;
        return 1;
    case WM_CAP_SET_PREVIEW:
    case WM_CAP_SET_PREVIEWRATE:
        return connected;
    case WM_CAP_GRAB_FRAME:
        if (connected)
            grab_frame();
        return connected;
    case WM_CAP_FILE_SAVEDIBA:
        return connected && save_dib(lparam);
    }
    return 0;
}
