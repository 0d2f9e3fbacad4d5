// Improvement Mod AI: standard difficulty settings.
include "aiMain.xs";
