/*
 * Bit flags for variables, where VISIBLE sets the lowest bit, value 1.
 */
using DalroMex.Feather.Rule.Compiler;

namespace DalroMex.Feather.Rule
{
    enum VarFlags
    {
        NONE = 0,
        VISIBLE = 1 << 0
    }
}
