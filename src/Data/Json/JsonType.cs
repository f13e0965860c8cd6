/*
 * Kinds of JSON value, the type IJsonWrapper's GetJsonType returns and SetJsonType takes.
 */
namespace ElveRo.CALLAREL.Utils.Data.Json
{
    public enum JsonType
    {
        None,

        Object,
        Array,
        String,
        Int,
        Long,
        Double,
        Boolean
    }

}
