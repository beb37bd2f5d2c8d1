/*
 * String names for the two test kinds, Numeric and Text.
 */
namespace VelroNo.Shared.Models;

public static class TestTypes
{
    public const string Numeric = "Numeric";
    public const string Text    = "Text";
}
