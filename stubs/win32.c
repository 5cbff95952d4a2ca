/* SKELETON */
int RegisterWindowMessageW(const void *name) { return 0xC000; }
