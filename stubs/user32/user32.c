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

/* Calls the static method System.Windows.Forms.XplatUI.name with the given parameters; 1 when it ran without an exception. */
static int xplatui(const char *name, int param_count, void **params) {
	void *image = mono_image_loaded("System.Windows.Forms");
	void *klass = image ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
	void *method = klass ? mono_class_get_method_from_name(klass, name, param_count) : NULL;
	void *exc = NULL;
	if(!method) {
		return 0;
	}
	mono_runtime_invoke(method, NULL, params, &exc);
	return exc == NULL;
}

/* Shows the window without activating it (hides it for SW_HIDE = 0). */
int ShowWindow(void *hWnd, int nCmdShow) {
	uint8_t visible = nCmdShow != 0;
	uint8_t activate = 0;
	void *params[] = { &hWnd, &visible, &activate };
	return xplatui("SetVisible", 3, params);
}

/* Moves and sizes the window; Mono repaints it on its own. */
int MoveWindow(void *hWnd, int x, int y, int width, int height, int repaint) {
	void *params[] = { &hWnd, &x, &y, &width, &height };
	(void) repaint;
	return xplatui("SetWindowPos", 5, params);
}
