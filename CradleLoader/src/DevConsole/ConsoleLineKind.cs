/*
 * What a console line is, which decides its colour: ordinary output, the echoed input, dim
 * detail, a warning, an error or a success.
 */
namespace CradleLoader.DevConsole;

internal enum ConsoleLineKind
{
    Normal,
    Input,
    Dim,
    Warning,
    Error,
    Success
}
