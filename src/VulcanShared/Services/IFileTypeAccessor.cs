namespace VulcanShared.Services;

/// <summary>File-type service of the shared library; registered for the services that ask for it.</summary>
public interface IFileTypeAccessor
{
}

public class DefaultFileTypeAccessor : IFileTypeAccessor
{
}
