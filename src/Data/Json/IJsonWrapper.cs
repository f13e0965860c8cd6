/*
 * Declares an ordered dictionary, indexable by key and by position, and a JSON value wrapper that
 * is both a list and such a dictionary, with type tests, typed getters and setters, and output as
 * a JSON string or to a JsonWriter.
 */
namespace ElveRo.CALLAREL.Utils.Data.Json
{
    using System.Collections;

    public interface IOrderedDictionary : IDictionary, ICollection, IEnumerable
    {
        /// <summary>
        /// Positional indexer, next to the key indexer IDictionary supplies.
        /// </summary>
        object this[int index] {get; set;}

        IDictionaryEnumerator GetEnumerator ();
        void Insert (int index, object key, object value);
        void RemoveAt (int index);
    }

    public interface IJsonWrapper :
        IList, IOrderedDictionary
    {
        bool IsArray    { get; }
        bool IsBoolean  { get; }
        bool IsDouble   { get; }
        bool IsInt      { get; }
        bool IsLong     { get; }
        bool IsObject   { get; }
        bool IsString   { get; }

        bool    GetBoolean ();
        double  GetDouble  ();
        int     GetInt     ();
        JsonType GetJsonType ();
        long    GetLong    ();
        string  GetString  ();

        void SetBoolean (bool val);
        void SetDouble  (double val);
        void SetInt     (int val);
        void SetJsonType (JsonType type);
        void SetLong    (long val);
        void SetString  (string val);

        string ToJson ();
        void   ToJson (JsonWriter writer);
    }

}
