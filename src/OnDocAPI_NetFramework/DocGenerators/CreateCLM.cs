/*
 * Flattens a JSON object into CLMDocItem entries, one per leaf value. Each entry holds the leaf's
 * full path, its last path segment and its text. GetNodes walks the token tree depth-first.
 * CreateCLMDoc collects its output into clmdocitemlist, which belongs to the instance and grows
 * with every call on the same object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using OnDocAPI_NetFramework.Helper;
using System.Security.Cryptography;
using Model;
using System.Dynamic;

namespace OnDocAPI_NetFramework.DocGenerators
{
    public class CreateCLM
    {
        APIErrorSimple apireturn = new APIErrorSimple();
        APIOK apiok = new APIOK();
        List<CLMDocItem> clmdocitemlist = new List<CLMDocItem>();
        string clmdokumentid = "";

        /// <summary>
        /// Both settings are read when the object is constructed; a missing key throws
        /// NullReferenceException from ToString.
        /// </summary>
        string OwnHost = ConfigurationManager.AppSettings["OwnHost"].ToString();
        string imagepath = ConfigurationManager.AppSettings["VSImagePath"].ToString();

        public void CreateCLMDoc(string json)
        {
            dynamic data = null;
            data = JsonConvert.DeserializeObject(json);


            // JObject.Parse throws if the root is not a JSON object, for example an array.
            var jobj = JObject.Parse(json);

            var produktid = data.Produkt;
            

            var jsonToCsv = GetNodes(jobj).ToList();
            foreach (var csvLine in jsonToCsv)
            {
                CLMDocItem clmdoc = new CLMDocItem();
                // For {"Kunde":{"Ort":"Bern"}} this stores itemname "Kunde.Ort", itemtag "Ort" and
                // itemvalue "Bern".
                clmdoc.itemname = csvLine.path;
                clmdoc.itemtag = csvLine.key;
                clmdoc.itemvalue = csvLine.value;
                clmdoc.doclinkname = "";
                clmdocitemlist.Add(clmdoc);
            }


        }
        /// <summary>
        /// A JProperty's only child is its value, so recursion passes through properties down to
        /// JValue tokens, whose Children() are empty. Each JValue is yielded with the path of its
        /// property. Empty objects and arrays are also leaves and yield "{}" or "[]". Array
        /// elements get segments such as "Tel[0]".
        /// </summary>
        private IEnumerable<(string path, string key, string value)> GetNodes(JToken token)
        {
            foreach (JToken jt in token.Children())
            {
                if (!jt.Children().Any()) // checks whether this node has any child nodes.
                                          // this node is a leaf, so simply output it
                    yield return (jt.Path, jt.Path.Split('.').Last(), jt.ToString());

                // this node is not a leaf, so recurse into it
                foreach ((string path, string key, string value) in GetNodes(jt))
                    yield return (path, key, value);
            }
        }
    }
}
