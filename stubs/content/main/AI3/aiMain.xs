// Improvement Mod AI: the main script.
void main(void) { }
