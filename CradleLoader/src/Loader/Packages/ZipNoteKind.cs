/*
 * Kinds of finding the zip inspection reports about the file itself rather than one package:
 * unreadable or oversized files, unsafe paths, loader files, loose DLLs, packages for another game
 * version, unreadable or duplicate packages and files that hold no package at all.
 */
namespace CradleLoader.Loader.Packages
{
    // What a ZipNote is about.
    internal enum ZipNoteKind
    {
        NotAZip,
        NoPackage,
        LoaderFiles,
        LooseAssembly,
        OtherGameVersion,
        InvalidPackage,
        DuplicateId,
        UnsafePath,
        TooLarge
    }
}
