namespace VulcanShared.Services;

/// <summary>Per-circuit service of the shared library for brain templates; registered for the pages that ask for it.</summary>
public class TemplateService
{
}
