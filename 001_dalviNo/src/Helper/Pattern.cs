/*
 * Three pattern kinds: numeric only, IP address and letters only.
 */
namespace dalviNo.Helper;

public enum Pattern
{
    OnlyNumeric,
    IPAddress,
    OnlyLetters
}
