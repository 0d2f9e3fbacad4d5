/*
 * Declares the contract for applying a client patch index with progress.
 */
namespace AoE3ImpModPatcher.Patching;

using System.Threading.Tasks;

internal interface IPatchingMethod
{
    Task PatchFiles(ClientPatchIndex clientPatchIndex, System.IProgress<PatchingProgress> progress);
}
