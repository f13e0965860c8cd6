/*
 * Internal set of five conditions: in array, in object, property or not, value.
 */
using ElveRo.CALLAREL.Utils.Data.Json;

namespace ElveRo.CALLAREL.Utils.Data.Json
{
    internal enum Condition
    {
        InArray,
        InObject,
        NotAProperty,
        Property,
        Value
    }

}
