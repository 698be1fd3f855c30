/*
 * The two small vocabularies of the .cmapc link check: how serious a diagnostic is, and what a
 * label point key is as a link end.
 */
namespace CradleLoader.Map.Authoring
{
    /// <summary>How serious a <see cref="CmapcDiagnostic"/> is: errors drop the link, warnings are logged.</summary>
    public enum CmapcSeverity
    {
        Error,
        Warning,
    }

    /// <summary>
    /// A label point key as a link end: an edge exit (ExitL/T/R/B_*), a door exit (ExitD_*), or
    /// anything else, which cannot be left through.
    /// </summary>
    public enum CmapcEndpointKind
    {
        Edge,
        Door,
        Other,
    }
}
