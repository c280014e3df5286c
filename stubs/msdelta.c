/* Stand-in for msdelta.dll, the Windows delta library, which cannot be had off Windows. It holds
 * only the two calls that src/Installer.cs makes, and applies a plain delta format of its own, not
 * msdelta's: the patch is the target XORed with the source (source bytes past its end count as 0),
 * so the target is as long as the patch. An empty patch is refused. Built as libmsdelta.so. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { const unsigned char *pointer; size_t size; int editable; } delta_input;
typedef struct { unsigned char *pointer; size_t size; } delta_output;

int ApplyDeltaB(int64_t flags, delta_input source, delta_input patch, delta_output *target) {
  (void)flags;
  target->pointer = NULL; target->size = 0;
  if (patch.size == 0) return 0;
  unsigned char *data = malloc(patch.size);
  if (data == NULL) return 0;
  for (size_t i = 0; i < patch.size; i++)
    data[i] = patch.pointer[i] ^ (i < source.size ? source.pointer[i] : 0);
  target->pointer = data; target->size = patch.size;
  return 1;
}

int DeltaFree(void *pointer) { free(pointer); return 1; }
