/*
 * Locale options, with None as the zero default before US and GB.
 */
namespace DalroMex.Feather.GML;

public enum GmlLocale
{
    None = 0,

    US,
    GB
}
