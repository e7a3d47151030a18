using System.Web.Script.Serialization;

namespace NorvaRen
{
    /// <summary>JSON through the framework's JavaScriptSerializer: nested objects come back as
    /// Dictionary&lt;string, object&gt; and arrays as lists.</summary>
    public static class Json
    {
        public static string Serialize(object value)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value);
        }

        public static T Deserialize<T>(string text)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(text);
        }
    }
}
