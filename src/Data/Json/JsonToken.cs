/*
 * Kinds of JSON token: object and array bounds, property names, scalar values, null, and None.
 */
namespace ElveRo.CALLAREL.Utils.Data.Json
{
    public enum JsonToken
    {
        None,

        ObjectStart,
        PropertyName,
        ObjectEnd,
        ArrayStart,
        ArrayEnd,
        Int,
        Long,
        Double,
        String,
        Boolean,
        Null
    }

}
