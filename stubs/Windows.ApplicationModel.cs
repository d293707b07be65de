// Stand-in for the Windows App SDK's Windows.ApplicationModel.Package (Windows-only), with only the members
// Licence.cs and UpdateCheck.cs call. As on an unpackaged install, there is no package identity: Current throws,
// so the copy is a website copy.
namespace Windows.ApplicationModel;

public sealed class Package
{
    public static Package Current => throw new InvalidOperationException("The process has no package identity.");

    public PackageId Id { get; } = new();
}

public sealed class PackageId
{
    public string? FamilyName { get; }
}
