/*
 * Conversion callbacks from an input value to a result, in untyped internal and generic public
 * forms.
 */
namespace ElveRo.CALLAREL.Utils.Data.Json
{
    internal delegate object ImporterFunc(object input);
    public delegate TValue ImporterFunc<TJson, TValue>(TJson input);


}
