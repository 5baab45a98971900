/*
 * Lists the locale choices US and GB, with None as the zero value.
 */
namespace DalroMex.Feather.GML
{
    [Serializable]
    public enum GmlLocale
    {
        None,
        US,
        GB,
    }
}
