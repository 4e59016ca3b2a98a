/*
 * Enumerates five node kinds in a byte-backed enum, numbered from zero.
 */
namespace FolderOrbit.Core;

public enum NodeKind : byte
{
    Directory,
    File,
    Symlink,
    Other,
    Hidden,
}
