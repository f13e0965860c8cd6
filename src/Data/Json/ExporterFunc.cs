/*
 * Callbacks writing a value to a JsonWriter, in untyped internal and generic public forms.
 */
namespace ElveRo.CALLAREL.Utils.Data.Json
{

    internal delegate void ExporterFunc(object obj, JsonWriter writer);
    public delegate void ExporterFunc<T>(T obj, JsonWriter writer);

}
