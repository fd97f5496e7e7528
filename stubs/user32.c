/*
 * Stand-in for Windows' user32.dll under Mono on Linux, built into libuser32.so, with the one
 * call the program's Nativo makes each clipboard poll. It cannot see X11 clipboard changes, so
 * it answers a new number at every call: the program then reads the clipboard at each poll, and
 * its own ultimoTextoEnviado check keeps it from sending the same text twice.
 */
static unsigned int sequencia;

unsigned int GetClipboardSequenceNumber(void)
{
    return __sync_add_and_fetch(&sequencia, 1);
}
