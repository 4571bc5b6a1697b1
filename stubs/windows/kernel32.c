/* Stand-in for the kernel32.dll functions that SackRecover calls and that Mono's runtime does not
   answer. stubs/windows/run builds it and sends those calls here. */

/* Debian's Sleuth Kit prints names in UTF-8. */
unsigned int GetACP(void) { return 65001; }
