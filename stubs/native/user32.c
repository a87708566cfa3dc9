/*
 * Stand-in for user32's DestroyIcon, which the game scanner imports to release an icon once it
 * is saved. Off Windows the icon belongs to System.Drawing, which frees it itself, so there is no
 * native icon to destroy: a handle is accepted, a null one refused.
 */
#include <stddef.h>

int DestroyIcon(void *icon)
{
    return icon != NULL;
}
