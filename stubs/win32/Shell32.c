/*
 * Stand-in for Windows' Shell32.dll, built as libShell32.dll.so so that the launcher's P/Invoke
 * finds it on Linux. SHChangeNotify tells the Windows shell to refresh; there is no such shell
 * here, so it does nothing and returns 0.
 */
int SHChangeNotify(int eventId, int flags, void *item1, void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
    return 0;
}
