/*
 * Lists GML value types plus Any and Unset, with Undefined as zero and therefore the default.
 */
namespace DalroMex.Feather.Rule.Compiler
{
    public enum eGmlType
    {
        Undefined,
        String,
        Real,
        Bool,
        Array,
        Pointer,
        Function,
        Struct,
        Id,
        Asset,
        Constant,
        ArgumentIdentity,
        Any,
        Unset,
    }
}
