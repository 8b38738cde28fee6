/*
 * Keeps the JSON objects of each file type in a per-type list in memory. Each list is loaded from
 * disk on first use and written back only for a few types. List, count, item, update, delete,
 * comment and inquiry calls are all answered from those lists. Reads go through getListFile, which
 * applies the user's visibility and an optional JSON filter via compare. Superusers and types
 * ending in '_' skip visibility. Item lookups, updates and deletes all start from that visible
 * list, so a user only reaches objects they can see. The tokens handed out are the cached ones
 * themselves.
 */
using AlertViewerApi.Models;
using AlertViewerApi.Utilities.DbAccessGrantors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using static AlertViewerApi.Utilities.DataService;

namespace AlertViewerApi.Helpers
{
    // The objects of the file types: base-path/objects/<type>.json (and base-path/<name>.json for "<name>_" types),
    // kept in memory and saved back for the types that need it. DbDataService (its file_types) and FileDataService use it.
    public class FileTypeStore
    {
        /// <summary>
        /// Objects of each type, keyed by type name. An entry stays loaded for the life of this
        /// store, so edits to the files on disk aren't seen until a new store is built.
        /// </summary>
        private Dictionary<string, List<JToken>> data;
        private string basePath;
        /// <summary>
        /// The parsed config.json. Only types.&lt;type&gt;.id is read here, to find each type's id
        /// member.
        /// </summary>
        private JToken config;
        private AbstractDbAccessGrantor accessGrantor;

        public FileTypeStore(string basePath, JToken config, AbstractDbAccessGrantor accessGrantor)
        {
            this.basePath = basePath;
            this.config = config;
            this.accessGrantor = accessGrantor;
            data = new Dictionary<string, List<JToken>>();
        }

        /// <summary>
        /// Returns one page of the visible, filtered objects. sort has the form path:direction:
        /// direction 1 orders ascending by the token at path, anything else descending. from and to
        /// are inclusive indexes, so from 0 and to 9 give Skip(0).Take(10), ten objects.
        /// </summary>
        public JToken[] getListFile(UserReturnModel user, string type, string sort, string filter, int from, int to)
        {
            GlobalLoggerNs.GlobalLogger.log($"get list (file) (from-to) {type} {sort} {filter} {from} {to}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            JToken[] v = getListFile(user, type, filter).ToArray();
            if (!String.IsNullOrEmpty(sort))
            {
                string[] opts = sort.Split(new string[] { ":" }, StringSplitOptions.None);
                v = (opts[1] == "1") ? v.OrderBy(obj => obj.SelectToken(opts[0])).ToArray() : v.OrderByDescending(obj => obj.SelectToken(opts[0])).ToArray();
            }

            return v.Skip(from).Take(to - from + 1).ToArray();
        }

        public int getListLengthFile(UserReturnModel user, string type, string filter)
        {
            GlobalLoggerNs.GlobalLogger.log($"get list length (file) {type} {filter}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);
            return getListFile(user, type, filter).Count;
        }

        private string getIdField(string type)
        {
            // Falls back to the member name id when the config has no types.<type>.id entry.
            string what_to_get = "types." + type + ".id";
            string idPath = (string)config.SelectToken(what_to_get);

            if (idPath == null)
            {
                return "id";
            }
            return idPath;
        }

        public JToken getItemFile(UserReturnModel user, string type, string id)
        {
            GlobalLoggerNs.GlobalLogger.log($"get item (file) {type} {id}", GlobalLoggerNs.GlobalLogger.CRITICAL, this);

            string idField = getIdField(type);
            // The id token's text is compared with id, so a numeric id 7 matches the string "7". A
            // missing object throws rather than returning null.
            JToken result = getListFile(user, type, null).Find(i => i.SelectToken(idField).ToString() == id);
            if (result == null)
            {
                throw new Exception("object not found");
            }
            return result;
        }

        public JToken updateItemFile(UserReturnModel user, string type, string id, JToken changes)
        {
            // getItemFile returns the cached token itself, not a copy. So the merged object is
            // what saveIfNeeded serializes for the saved types.
            JToken result = merge(getItemFile(user, type, id), changes, MergeArrayHandling.Replace);
            saveIfNeeded(type);
            return result;
        }

        /// <summary>
        /// Applies one change object to every visible, filtered object. When changes is an array,
        /// the objects are split into consecutive runs, one per change. With 5 objects and 2
        /// changes, step is ceil(5/2) = 3: objects 0 to 2 get changes[0], and objects 3 and 4 get
        /// changes[1]. The changes are returned, not the objects, and no file is written here.
        /// </summary>
        public JToken updateItemsFile(UserReturnModel user, string type, string filter, JToken changes)
        {
            List<JToken> objs = getListFile(user, type, filter);
            if (changes.Type != JTokenType.Array)
            {
                objs.ForEach(delegate (JToken item)
                {
                    merge(item, changes, MergeArrayHandling.Replace);
                });

                return changes;
            }

            JArray changesArray = (JArray)changes;
            int step = (int)Math.Ceiling((double)objs.Count / (double)changesArray.Count());
            for (int i = 0; i < changesArray.Count(); i++)
            {
                objs.Skip(i * step).Take(step).ToList().ForEach(delegate (JToken item)
                {
                    merge(item, changesArray[i], MergeArrayHandling.Replace);
                });
            }

            return changes;
        }

        public void deleteItemsFile(UserReturnModel user, string type, string[] ids)
        {
            load(type);
            List<JToken> d = data[type];

            for (int i = 0; i < ids.Length; i++)
            {
                // Each id is resolved through getItemFile, so it must name an object the user can
                // see. An id that isn't found throws, ending the loop before the file is saved.
                JToken result = getItemFile(user, type, ids[i]);
                if (result != null)
                {
                    d.Remove(result);
                }
            }

            saveIfNeeded(type);
        }

        public JToken addInquiry_File(UserReturnModel user, string type, string id, JToken inquiry)
        {
            GlobalLoggerNs.GlobalLogger.log(inquiry.ToString(), GlobalLoggerNs.GlobalLogger.LOG_INFO, this);
            JToken result = getItemFile(user, type, id);
            // The member is spelled inquires and is created with the first inquiry.
            if (result["inquires"] == null)
            {
                result["inquires"] = new JArray();
            }
            JArray d = (JArray)result["inquires"];
            // Ids are 1-based positions in the list: with two inquiries present, the new one gets
            // id "3". The object isn't written to disk here.
            inquiry["id"] = (d.Count + 1).ToString() ?? "";
            d.Add(inquiry);
            return result;
        }

        public JToken addComment_File(UserReturnModel user, string type, string id, JToken comment, List<HttpPostedFile> files, string downloadEndpointUrl, Func<List<HttpPostedFile>, string, List<Dictionary<string, string>>> saveFiles)
        {
            JToken result = getItemFile(user, type, id);
            // The saveFiles callback stores the uploads, and the descriptions it returns become
            // the comment's attachments.
            if (files.Count() > 0)
            {
                comment["attachments"] = JToken.FromObject(saveFiles(files, downloadEndpointUrl));
            }

            if (result["comments"] == null)
            {
                result["comments"] = new JArray();
            }
            JArray d = (JArray)result["comments"];
            comment["id"] = (d.Count + 1).ToString() ?? "";
            d.Add(comment);
            // Returns the new comment, not the object it was added to.
            return comment;
        }

        public void create_File(UserReturnModel user, string type, JToken newObject)
        {
            string idField = getIdField(type);
            // Without an id, the object gets the type name followed by local time to
            // ten-thousandths of a second (yyyyMMddHHmmssffff). For type graph that gives graph
            // plus 18 digits.
            if (newObject[idField] == null)
            {
                newObject[idField] = type + DateTime.Now.ToString("yyyyMMddHHmmssffff");
            }

            if (!data.ContainsKey(type))
            {
                load(type);
            }
            data[type].Add(newObject);

            saveIfNeeded(type);
        }

        public JToken getComment(JToken obj, string cid)
        {
            if (obj["comments"] == null)
            {
                obj["comments"] = new JArray();
            }
            // The id is matched first as a quoted string, then as a bare number, so cid 3 finds a
            // comment whose id is "3" or 3. An object without comments gets an empty array and
            // then throws.
            JToken d = obj.SelectToken("$.comments[?(@.id == '" + cid + "')]");
            if (d == null)
            {
                d = obj.SelectToken("$.comments[?(@.id == " + cid + ")]");
            }
            if (d == null)
            {
                throw new Exception("no comment found");
            }
            return d;
        }

        public JToken addCommentFiles_File(JToken d, List<HttpPostedFile> files, string downloadEndpointUrl, Func<List<HttpPostedFile>, string, List<Dictionary<string, string>>> saveFiles)
        {
            // New attachment descriptions from saveFiles go after the existing ones, in a new
            // array that replaces the old one.
            JArray d2 = JArray.FromObject(saveFiles(files, downloadEndpointUrl));
            if (((JObject)d)["attachments"] == null)
            {
                ((JObject)d)["attachments"] = new JArray();
            }

            ((JObject)d)["attachments"] = new JArray(((JArray)((JObject)d)["attachments"]).Union(d2));
            return d;
        }

        private void saveIfNeeded(string type)
        {
            // Only these three types are written back to their file, indented. Changes to any
            // other type live only in the cache.
            if (type.Equals("pivot-report") || type.Equals("graph") || type.Equals("process"))
            {
                System.IO.File.WriteAllText(getPathByType(type), Newtonsoft.Json.JsonConvert.SerializeObject(data[type], Newtonsoft.Json.Formatting.Indented));
            }
        }

        /// <summary>
        /// For a superuser and for types ending in '_', the list returned is the cached list
        /// itself. Other users get a new list holding the objects accessGrantor reports visible.
        /// filter is JSON object text whose members go to compare; types ending in '_' ignore it.
        /// </summary>
        public List<JToken> getListFile(UserReturnModel user, string type, string filter)
        {
            load(type);

            List<JToken> results;
            if (!type.EndsWith("_"))
            {
                results = user.inRole("superuser") ? data[type] : new List<JToken>(data[type].Where((obj => accessGrantor.isObjVisible(type, obj, user))));

                if (!String.IsNullOrEmpty(filter))
                {
                    JObject opts = JObject.Parse(filter);
                    results = new List<JToken>(results.Where((obj => compare(obj, opts, user))));
                }
            }
            else
            {
                results = data[type];
            }
            return results;
        }

        private void load(string type)
        {
            if (data.ContainsKey(type))
            {
                return;
            }

            string jsonPath = getPathByType(type);
            // A type without a file starts as an empty list. The file is created only if
            // saveIfNeeded later writes it.
            string fileInfo = File.Exists(jsonPath) ? File.ReadAllText(jsonPath) : "[]";
            data.Add(type, new List<JToken>(JArray.Parse(fileInfo).ToArray()));
        }

        /// <summary>
        /// True only when every member of filter counts as a match. A member whose value is neither
        /// a string nor an array never counts, so a filter holding one matches nothing. Each member
        /// name is a JSON path into obj, and the first token it selects is compared.
        /// </summary>
        public static bool compare(JToken obj, JObject filter, UserReturnModel user)
        {
            IList<string> propNames = filter.Properties().Select(p => p.Name).ToList();
            long c = 0;
            foreach (string prop in propNames)
            {
                JToken value = filter[prop];
                if ((value.Type == JTokenType.String) || (value.Type == JTokenType.Array))
                {
                    IList<JToken> results = obj.SelectTokens(prop).ToList();
                    // When the path selects several tokens and the filter value is a string, the
                    // selection must contain that value.
                    if (results.Count() > 0 && (!(results.Count() > 1 && value.Type == JTokenType.String && !results.Contains(value))))
                    {
                        JToken result = results[0];

                        // An array filter value lists allowed strings, and a string token must be
                        // one of them. A token of any other type counts.
                        if (!((value.Type == JTokenType.Array) && (result.Type == JTokenType.String) && (!((JArray)value).ToObject<string[]>().Contains((string)result))))
                        {
                            if (value.Type == JTokenType.String)
                            {

                                string filterVal = value.ToString().ToLower();
                                string objVal = ((string)result).ToLower();

                                // A value with a colon is a range lo:hi compared as lowercased
                                // strings, with either end optional. So b:d matches c and d but
                                // not e, and :d matches anything up to d.
                                if (filterVal.Contains(':'))
                                {
                                    string[] filterSplitted = filterVal.Split(':');
                                    if ((!string.IsNullOrEmpty(filterSplitted[0])) && (string.Compare(filterSplitted[0], objVal) > 0))
                                    {
                                        continue;
                                    }
                                    if ((string.IsNullOrEmpty(filterSplitted[1])) || (string.Compare(objVal, filterSplitted[1]) <= 0))
                                    {
                                        c += 1;
                                    }
                                    continue;
                                }

                                // Otherwise a string token matches when it contains the filter
                                // text, case ignored: abc matches xABCx. A non-string token counts
                                // whatever its value.
                                if ((result.Type == JTokenType.String) && (objVal.IndexOf(filterVal) == -1))
                                {
                                    continue;
                                }
                            }

                            c += 1;
                        }
                    }
                }
            }
            return (c == propNames.Count);
        }

        private string getPathByType(string type)
        {
            // A type ending in '_' names a file directly under base-path, without the underscore:
            // report_ gives base-path/report.json. Other types live in
            // base-path/objects/<type>.json. MapPath needs HttpContext.Current, so paths resolve
            // only during a request.
            if (type.EndsWith("_"))
            {
                return HttpContext.Current.Server.MapPath("~/" + basePath + "/" + type.Substring(0, type.Length - 1) + ".json");
            }

            return HttpContext.Current.Server.MapPath("~/" + basePath + "/objects/" + type + ".json");
        }
    }
}
