namespace ElveRo.CALLAREL.Utils.Data.Json
{
}
