/* Stand-in for the Windows shell's shell32.dll, built only off Windows (Mono loads
 * libshell32.so from the agent's folder). It holds the one call the tray icon makes and
 * finds no icon, as Windows does for an exe without an icon resource, so the tray falls
 * back to its stock icon. */
unsigned int ExtractIconExW(const void *file, int index, void **largeIcons, void **smallIcons, unsigned int count)
{
    (void)file;
    (void)index;
    (void)largeIcons;
    (void)smallIcons;
    (void)count;
    return 0;
}
