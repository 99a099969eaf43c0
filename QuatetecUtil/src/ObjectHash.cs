using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatetec.Util
{
    /// <summary>
    /// Utility to calculate the SHA256 hash of a json data tree, optionally using a salt.
    /// <para/>
    /// The following rules apply: Array items will be in the result anytime in the same order. Json objects
    /// will first write their name and then recursively the content, in the sorted order of names. Any
    /// terminal item will be output as json string.
    /// <para/>
    /// The approach converts the data to a list of the "atom" strings representing it. This list is then
    /// joined to a single string with a '|' separator and hashed. The hash is repeated 250 times as a protection
    /// against brute force attacks. 
    /// </summary>
    public static class ObjectHash
    {
        /// <summary>
        /// Appended to the joined input only when useSalt is set. Changing it invalidates every
        /// stored hash.
        /// </summary>
        public const string Salt = "<SALT>";

        /// <summary>
        /// Recursively assemble the string list of a data set.
        /// </summary>
        /// <param name="data">The data tree.</param>
        /// <param name="outList">The output list.</param>
        public static void GetObjectStringList(JToken data, List<string> outList)
        {
            // A C# null and a JSON null both add "null", so the two hash the same.
            if (data == null)
            {
                outList.Add("null");
                return;
            }

            switch (data.Type)
            {
                case JTokenType.Object:
                    {
                        JObject obj = (JObject)data;
                        // JObject is unordered by convention; sort names alphabetically for a stable hash.
                        List<string> names = new List<string>();
                        foreach (var prop in obj.Properties())
                            names.Add(prop.Name);
                        // Ordinal sorting keeps the order independent of the culture.
                        names.Sort(StringComparer.Ordinal);
                        foreach (string name in names)
                        {
                            // Names and scalars share one list without escaping, so a name and a
                            // string value with the same text give the same atom.
                            outList.Add(name);
                            GetObjectStringList(obj[name], outList);
                        }
                    }
                    break;

                case JTokenType.Array:
                    foreach (JToken token in (JArray)data)
                        GetObjectStringList(token, outList);
                    break;

                case JTokenType.Null:
                    outList.Add("null");
                    break;

                default:
                    // Strings keep their JSON quotes, so "1" and 1 produce different atoms.
                    outList.Add(_ScalarJson(data));
                    break;
            }
        }

        /// <summary>
        /// Get the hash string of a data tree where the optional <paramref name="additional"/> string
        /// goes in the hash. Uses the salt when <paramref name="useSalt"/> is set.
        /// </summary>
        /// <param name="data">The data tree.</param>
        /// <param name="additional">Additional string to hash.</param>
        /// <param name="useSalt">Whether the salt is appended before hashing.</param>
        /// <returns>Hash string.</returns>
        public static string GetObjectHash(JToken data, string additional, bool useSalt)
        {
            List<string> objList = new List<string>();
            // The additional text always comes first, and null counts as empty.
            objList.Add(additional ?? "");
            GetObjectStringList(data, objList);

            string hashInput = string.Join("|", objList);
            if (useSalt)
                hashInput = hashInput + Salt;

            // The first round hashes the input. The 250 further rounds each hash the previous
            // lowercase hex string.
            string ret = _Sha256Hex(Encoding.UTF8.GetBytes(hashInput));

            // Extra protection against brute force attacks
            for (int i = 0; i < 250; i++)
                ret = _Sha256Hex(Encoding.UTF8.GetBytes(ret));

            return ret;
        }

        private static string _ScalarJson(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null)
                return "null";
            return JsonConvert.SerializeObject(t);
        }

        private static string _Sha256Hex(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashed = sha256.ComputeHash(data);
                StringBuilder hex = new StringBuilder(hashed.Length * 2);
                foreach (byte b in hashed)
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
