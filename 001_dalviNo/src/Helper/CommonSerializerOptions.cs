/*
 * Shared System.Text.Json options that accept property names in any casing and trailing commas.
 */
using System.Text.Json;

namespace dalviNo.Helper;

public static class CommonSerializerOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
    };
}
