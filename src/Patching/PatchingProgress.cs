/*
 * Carries a progress percentage and status line to reporters.
 */
namespace AoE3ImpModPatcher.Patching
{
    internal record PatchingProgress(double Progress, string Status);
}
