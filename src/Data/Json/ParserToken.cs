namespace ElveRo.CALLAREL.Utils.Data.Json
{
    /// <summary>
    /// The tokens that the reader's lexer hands to its parser. A JsonException for a token out
    /// of place names one of these; End stands for the end of the input.
    /// </summary>
    internal enum ParserToken
    {
        None,

        ObjectStart,
        ObjectEnd,
        ArrayStart,
        ArrayEnd,
        Colon,
        Comma,
        String,
        Number,
        True,
        False,
        Null,
        End
    }

}
