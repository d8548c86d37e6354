/* Stand-in for the Windows user32 library under Mono on Linux: not the real user32.
 * Holds only the two functions that Library.WinAPI calls, ShowWindow and MoveWindow,
 * and hands each to Mono's own window layer, the internal class
 * System.Windows.Forms.XplatUI, through the embedding API that the mono process exports.
 * Built into libuser32.so, which Mono loads for "user32.dll". */
#include <stdint.h>
#include <stddef.h>

void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

static void *xplatui(const char *name, int param_count) {
	void *image = mono_image_loaded("System.Windows.Forms");
	void *klass = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
	return klass ? mono_class_get_method_from_name(klass, name, param_count) : NULL;
}

/* Shows the window without activating it (hides it for SW_HIDE = 0). */
int ShowWindow(void *hWnd, int nCmdShow) {
	void *method = xplatui("SetVisible", 3);
	uint8_t visible = nCmdShow != 0;
	uint8_t activate = 0;
	void *params[] = { &hWnd, &visible, &activate };
	void *exc = NULL;
	if(!method) {
		return 0;
	}
	mono_runtime_invoke(method, NULL, params, &exc);
	return exc == NULL;
}

/* Moves and sizes the window; Mono repaints it on its own. */
int MoveWindow(void *hWnd, int x, int y, int width, int height, int repaint) {
	void *method = xplatui("SetWindowPos", 5);
	void *params[] = { &hWnd, &x, &y, &width, &height };
	void *exc = NULL;
	(void) repaint;
	if(!method) {
		return 0;
	}
	mono_runtime_invoke(method, NULL, params, &exc);
	return exc == NULL;
}
