/* Stand-in for Windows' user32.dll, which Linux lacks: only SetProcessDPIAware, the one entry
   Program.Main calls. Linux has no per-process DPI setting, so it just reports success.
   stubs/run builds it into stubs/lib/user32.dll and puts that folder on LD_LIBRARY_PATH. */
int SetProcessDPIAware(void)
{
    return 1;
}
