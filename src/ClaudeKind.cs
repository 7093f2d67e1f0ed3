/*
 * Defines a two-value enum naming the Claude client kinds: Desktop and Code.
 */
namespace PyRevitMcpConfigurator;

internal enum ClaudeKind
{
    Desktop,
    Code,
}
